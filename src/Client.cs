/*
 * Describes the loyalty client returned with a precheck. GetBalance prints the three name parts
 * and reads the balance through account.
 */
using System;

namespace Resto.Front.Api.CydeVel
{
    public class Client
    {
        public Int32? id { get; set; }
        public string surname { get; set; }
        public string name { get; set; }
        public string patronymic { get; set; }
        public string cardNumber { get; set; }
        public Int32? categoryId { get; set; }
        public string categoryName { get; set; }
        public Account account { get; set; }
    }
}
