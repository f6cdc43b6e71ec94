/*
 * Converts one dynamically accessed contact item into a Contact record. Each field is read by late
 * binding, so a property name the item lacks fails only at run time.
 */
using System.Linq;
using EvlaRio.Core.Api;

namespace EvlaRio.Setup
{
    /// <summary>
    /// Liest ein Outlook-Profil per Interop (Dynamic-COM). COM-Zugriff ausschließlich
    /// über dynamic: kein statisch typisierter Outlook-Typ im Code.
    /// </summary>
    internal static partial class OldProfileImport
    {
        /// <summary>Outlook ContactItem → Contact.</summary>
        private static Contact ReadContact(dynamic item)
        {
            // Scalar fields fall back to an empty string when the item property is null, so they
            // are never null. Emails keep slot order and drop null or blank entries: Email1 "a@x",
            // Email2 null and Email3 " " give ["a@x"], and three empty slots give an empty list.
            // The postal fields come only from the business address.
            return new Contact
            {
                DisplayName = (string)(item.FullName ?? ""),
                FirstName   = (string)(item.FirstName ?? ""),
                LastName    = (string)(item.LastName ?? ""),
                Company     = (string)(item.CompanyName ?? ""),
                JobTitle    = (string)(item.JobTitle ?? ""),
                Emails = (new[] { (string)item.Email1Address, (string)item.Email2Address, (string)item.Email3Address })
                    .Where(a => !string.IsNullOrWhiteSpace(a)).ToList(),
                Phones = new Phones
                {
                    Business = (string)(item.BusinessTelephoneNumber ?? ""),
                    Mobile   = (string)(item.MobileTelephoneNumber ?? ""),
                    Home     = (string)(item.HomeTelephoneNumber ?? ""),
                    Fax      = (string)(item.BusinessFaxNumber ?? "")
                },
                Street  = (string)(item.BusinessAddressStreet ?? ""),
                Zip     = (string)(item.BusinessAddressPostalCode ?? ""),
                City    = (string)(item.BusinessAddressCity ?? ""),
                Country = (string)(item.BusinessAddressCountry ?? ""),
                Website = (string)(item.WebPage ?? ""),
                Notes   = (string)(item.Body ?? "")
            };
        }
    }
}
