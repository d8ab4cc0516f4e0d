/*
 * Names a loyalty campaign; BillChequePrint uses name as a discount label.
 */
namespace Resto.Front.Api.CydeVel
{
    public class Campaign
    {
        public int? id { get; set; }
        public string name { get; set; }
        public string description { get; set; }
    }
}
