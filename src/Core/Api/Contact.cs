/*
 * Holds a contact as the server stores it; ApiClient sends and receives it as JSON.
 */
using System.Collections.Generic;

namespace EvlaRio.Core.Api
{
    /// <summary>Ein Kontakt des Adressbuchs.</summary>
    public sealed class Contact
    {
        public string DisplayName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Company { get; set; }
        public string JobTitle { get; set; }
        /// <summary>
        /// Emails and Phones start out non-null, yet OutlookMapping.Clean still copes with either
        /// having been set to null.
        /// </summary>
        public List<string> Emails { get; set; } = new List<string>();
        public Phones Phones { get; set; } = new Phones();
        public string Street { get; set; }
        public string Zip { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public string Website { get; set; }
        public string Notes { get; set; }
    }

    /// <summary>
    /// One string per kind of number; Clean trims each one and leaves null as null.
    /// </summary>
    public sealed class Phones
    {
        public string Business { get; set; }
        public string Mobile { get; set; }
        public string Home { get; set; }
        public string Fax { get; set; }
    }
}
