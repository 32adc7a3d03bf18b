/*
 * Plain data holder for a customer record: identifiers, URLs, enable and expiry flags, optional
 * dates and licence fields, with no behaviour of its own.
 */
using System;
using Newtonsoft.Json;

namespace DorriLor.Core.Library.Classes
{
    public class MagellanCustomer
    {
        public int ID { get; set; }
        public string CustomerName { get; set; }
        public string SageID { get; set; }
        public string CustomerURL { get; set; }
        public bool CustomerEnabled { get; set; }
        public bool SoftwareExpires { get; set; }
        /// <summary>
        /// Nullable and not tied to SoftwareExpires in this class, so either can be set without the
        /// other.
        /// </summary>
        public DateTime? SoftwareExpiresOn { get; set; }
        public string ApplicationIDforTrinidad { get; set; }
        public string TrinidadReturnUrl { get; set; }
        public string TrinidadUrl { get; set; }
        /// <summary>
        /// Both dates start as null; the explicit initialisers match the default for a nullable
        /// DateTime.
        /// </summary>
        public DateTime? LastLogintoMagellan { get; set; } = null;
        public DateTime? DateCreated { get; set; } = null;
        public bool? CloudMagellan { get; set; }
        public string LicenseKey { get; set; }
        public bool? IsMagPremium { get; set; }
    }
}
