/*
 * Holds a category's priority, a collision value and a flag for awarding bonus alongside payment.
 */
using System;

namespace Resto.Front.Api.CydeVel
{
    public class Collisions
    {
        public Int32? categoryId { get; set; }
        public Int32? priority { get; set; }
        public string collision { get; set; }
        public Boolean awardBonusEvenWithPayment { get; set; }
    }
}
