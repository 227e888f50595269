using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OtrosHimnarios.Core;

namespace OtrosHimnarios.Desktop;

/// <summary>
/// The donor rules as the windows show them: marks on donor-only choices, the "for donors" dialog,
/// the list limit and the credit line on a non-donor's stage. Nothing here makes anyone a donor.
/// </summary>
public static class DonorUi
{
    /// <summary>The state the last <see cref="Changed"/> told about, so a lapsed proof is noticed too.</summary>
    private static bool _told = IsDonor;

    public static bool IsDonor => AppServices.Settings.IsDonor;

    public static string BadgeText => Strings.T("donor_badge");

    /// <summary>The donor state may have changed; raised from whatever thread, handlers marshal.</summary>
    public static event Action? Changed;

    public static void RaiseChanged()
    {
        _told = IsDonor;
        Changed?.Invoke();
    }

    /// <summary>A donor recheck when due, then <see cref="Changed"/> if the state moved.</summary>
    public static async Task FollowAsync()
    {
        await DonorService.RecheckAsync(AppServices.Settings);
        if (IsDonor != _told) RaiseChanged();
    }

    /// <summary>A donor-only choice's label, with a lock while it is locked.</summary>
    public static string Mark(string? text, bool locked) => locked ? text + " \U0001F512" : text ?? "";

    /// <summary>
    /// True for a donor; anyone else is told what <paramref name="featureKey"/> needs and may go to
    /// the donor card, and gets false.
    /// </summary>
    public static bool Require(Window? owner, string featureKey)
    {
        if (IsDonor) return true;
        if (ListDialogs.Ask(owner, Strings.T("donor_needed_title"),
                Strings.Format("donor_needed_message", Strings.T(featureKey)), Strings.T("donor_enter"), Strings.T("close")))
        {
            // A dialog asking (a new list from "add to list") would keep the window below locked.
            if (owner?.Owner != null) owner.Close();
            // The settings page opens no page above itself, so one in the window is the caller:
            // it shows its own card instead of stacking a second settings page.
            if (Find<SettingsPage>(owner) is { } page) page.FocusDonorCard();
            else Navigation.OpenSettings(true);
        }
        return false;
    }

    /// <summary>Whether one more saved list may be made; at the non-donor limit, says why.</summary>
    public static bool CanCreateList(Window? owner, UserListsStore store) =>
        Donor.CanCreateList(store.GetUserLists().Count, IsDonor) || Require(owner, "donor_needed_lists");

    /// <summary>The credit line on a non-donor's stage, sized to it; donors project without it.</summary>
    public static void UpdateCredit(TextBlock credit, double stageHeight)
    {
        credit.Text = Donor.CreditText;
        credit.FontSize = Math.Max(10, stageHeight * 0.02);
        credit.Visibility = IsDonor ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>The first <typeparamref name="T"/> in the visual tree under <paramref name="node"/>.</summary>
    private static T? Find<T>(DependencyObject? node) where T : DependencyObject
    {
        if (node is null or T) return node as T;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            if (Find<T>(VisualTreeHelper.GetChild(node, i)) is { } found) return found;
        return null;
    }
}
