/*
 * Holds a client's loyalty account figures, each amount paired with a string form of it.
 * GetBalance shows active in a notification and prints balanceInCurrency on the balance slip.
 */
using System;

namespace Resto.Front.Api.CydeVel
{
    public class Account
    {
        public Int32? id { get; set; }
        public string number { get; set; }
        /// <summary>
        /// Numeric amounts are nullable, so an absent value stays null rather than zero.
        /// </summary>
        public Decimal? balance { get; set; }
        public string balanceInCurrency { get; set; }
        public Decimal? appliedAward { get; set; }
        public string appliedAwardInCurrency { get; set; }
        public Decimal? active { get; set; }
        public string activeInCurrency { get; set; }
        public Decimal? balanceInactive { get; set; }
        public string balanceInactiveInCurrency { get; set; }
        public Decimal? appliedInactiveAward { get; set; }
        public string appliedInactiveAwardInCurrency { get; set; }
        public Decimal? inactive { get; set; }
        public string inactiveInCurrency { get; set; }
        public string bonusStartDate { get; set; }
        public string bonusEndDateTime { get; set; }
    }
}
