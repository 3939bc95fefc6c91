/*
 * Carries options for producing notifications. By default PDFs are merged, all three document
 * types are included, offers and invitations use .pdf, the cover uses .udf, and the date is today.
 */
using System;

namespace Mellavex.Desktop {
public sealed class NotificationOptions {
    public int CaseId; public int[] PartyIds; public bool KeepExisting; public string Destination;
    public string NotificationId = "0"; public bool MergePdf = true; public bool Offers = true; public bool Invitations = true; public bool Cover = true;
    public string OfferFormat = ".pdf"; public string InvitationFormat = ".pdf"; public string CoverFormat = ".udf"; public DateTime Date = DateTime.Today;
}
}
