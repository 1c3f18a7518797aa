/*
 * Shows the user's subscription state and, when a new subscription is possible, the plan catalog
 * with its billing cycles. On load, the cached plan status goes to Show, which fills the name,
 * badge, validity, notes and pay button, and the referral section gets the same plan. The catalog
 * is fetched and passed to ShowOffer only when the plan is missing or its status allows
 * subscribing. ShowOffer builds one radio button per cycle and checks the one with the largest
 * savings, which runs SelectCycle and fills the price texts. The click handlers read the stored
 * plan, catalog and selected cycle to pick the URL they open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CYRODOR.Launcher.Models;
using CYRODOR.Launcher.Services;

namespace CYRODOR.Launcher.Views;

/// <summary>Assinatura: o status é a verdade, o catálogo é o preço.</summary>
public partial class PlanView : UserControl
{
    /// <summary>
    /// Fixed pt-BR culture, so dates read dd/MM/yyyy and money uses comma decimals whatever the
    /// machine's culture is.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    internal static readonly IReadOnlyList<string> Included = new[]
    {
        "Todas as macros", "Detalhamento", "Gestão", "Exportar entrega",
        "Atualizações", "Suporte",
    };

    private PlanStatus? _plan;
    /// <summary>
    /// Starts as the fallback catalog, so Subscribe_Click has a value to use before any catalog
    /// arrives or when no offer is shown.
    /// </summary>
    private BillingPlans _billing = BillingPlans.Fallback(Services.Hub.Config.Links.Account);
    private BillingCycle? _cycle;

    public PlanView()
    {
        InitializeComponent();
        var support = Services.Hub.Config.Links.Support;
        SupportText.Text = string.IsNullOrEmpty(support)
            ? "" : support.Replace("mailto:", "");
        ContactLink.Content = "contato@assinaturas.example";
        Features.ItemsSource = Included;

        Loaded += async (_, _) =>
        {
            var plan = await DataCache.Plan();
            Show(plan);
            Referral.LoadAsync(plan);
            // The offer is only loaded when the status could not be read or allows a new
            // subscription.
            if (plan is null || SubscriptionStatuses.CanSubscribe(plan.Status))
                ShowOffer(await DataCache.Billing());
        };
    }

    private void Show(PlanStatus? plan)
    {
        _plan = plan;
        // Cleared first so a note from an earlier call does not stay on screen.
        PlanNote.Visibility = Visibility.Collapsed;
        if (plan is null)
        {
            PlanName.Text = "Não foi possível carregar a assinatura";
            StatusBadge.Visibility = Visibility.Collapsed;
            DaysPanel.Visibility = Visibility.Collapsed;
            ValidUntil.Text = "";
            if (DataCache.PlanError is not null)
                Ui.Show(PlanNote, DataCache.PlanError, error: true);
            // The body is revealed even on failure, so the skeleton does not stay up.
            Ui.Reveal(Skeleton, Body);
            return;
        }

        SubCard.Visibility = plan.Status == SubscriptionStatus.None
            ? Visibility.Collapsed : Visibility.Visible;

        PlanName.Text = string.IsNullOrWhiteSpace(plan.PlanName) ? DefaultName() : plan.PlanName;

        StatusBadge.Visibility = Visibility.Visible;
        Ui.SetBadge(StatusBadge, StatusText, plan.Status, plan.RawStatus);

        ValidUntil.Text = ValidityText(plan.Status, plan.PaidUntil);
        // Days are hidden for overdue, blocked and pending plans even when a paid-until date
        // exists.
        DaysPanel.Visibility = plan.PaidUntil is not null
            && plan.Status is not (SubscriptionStatus.PastDue or SubscriptionStatus.Suspended
                                  or SubscriptionStatus.Pending)
            ? Visibility.Visible : Visibility.Collapsed;
        DaysLeft.Text = Ui.DaysLeft(plan.PaidUntil).ToString();

        var note = NoteText(plan);
        if (note is not null)
        {
            // Aguardando pagamento não é erro; os demais avisos são.
            Ui.Show(PlanNote, note, error: plan.Status != SubscriptionStatus.Pending);
        }

        // Set after the note is shown, so this warning color is what stays for Pending.
        if (plan.Status == SubscriptionStatus.Pending)
            PlanNote.Foreground = Ui.Res("Warn");

        // The pay button needs both a payment URL and one of the three unpaid states.
        PayButton.Visibility = !string.IsNullOrEmpty(plan.PayUrl)
            && plan.Status is SubscriptionStatus.PastDue or SubscriptionStatus.Suspended
                or SubscriptionStatus.Pending
            ? Visibility.Visible : Visibility.Collapsed;

        Ui.Reveal(Skeleton, Body);
    }

    private static string DefaultName() => BillingPlans.Fallback(null).Name;

    /// <summary>Texto de validade apropriado ao estado, nunca o mensal de sempre.</summary>
    internal static string ValidityText(SubscriptionStatus s, DateTimeOffset? until)
    {
        // Without a date, only Pending gets a message; every other state returns an empty string.
        if (until is null)
            return s == SubscriptionStatus.Pending
                ? "O acesso é liberado assim que o pagamento for confirmado." : "";

        var d = until.Value.ToLocalTime().ToString("dd/MM/yyyy", PtBr);
        return s switch
        {
            SubscriptionStatus.Active => $"Válido até {d} · próxima cobrança em {d}",
            SubscriptionStatus.Trialing => $"Teste até {d}",
            SubscriptionStatus.PastDue or SubscriptionStatus.Suspended => $"Venceu em {d}",
            SubscriptionStatus.Cancelled => $"Acesso até {d}",
            _ => $"Válido até {d}",
        };
    }

    /// <summary>
    /// PastDue adds the grace deadline when one is known; states not listed get no note.
    /// </summary>
    private static string? NoteText(PlanStatus plan) => plan.Status switch
    {
        // Inadimplente ≠ bloqueada ≠ cancelada.
        SubscriptionStatus.PastDue =>
            "Há uma fatura em aberto. O plugin continua funcionando"
            + (plan.GraceUntil is { } g ? $" até {g.ToLocalTime():dd/MM/yyyy HH:mm}" : "") + ".",
        SubscriptionStatus.Suspended => "O CYRODOR Tools está bloqueado. Regularize o pagamento ou fale com o suporte.",
        SubscriptionStatus.Cancelled => "Assinatura cancelada. Para voltar a usar, escolha um ciclo abaixo e assine de novo.",
        SubscriptionStatus.Pending => "Aguardando a confirmação do pagamento. Se ainda não pagou, conclua a assinatura abaixo.",
        _ => null,
    };

    // -- Catálogo: rótulo e economia vindos da API, nada de preço no código --

    private void ShowOffer(BillingPlans billing)
    {
        _billing = billing;
        OfferName.Text = billing.Name;

        // Clearing first keeps a repeated call from stacking duplicate buttons.
        CycleHost.Children.Clear();
        foreach (var cycle in billing.Cycles)
        {
            var rb = new RadioButton
            {
                Content = cycle.Label,
                GroupName = "cycle",
                Style = (Style)FindResource("Segment"),
                Tag = cycle,
            };
            // Checking any button, including the default checked below, routes its cycle through
            // SelectCycle.
            rb.Checked += (s, _) => SelectCycle((BillingCycle)((System.Windows.FrameworkElement)s).Tag);
            CycleHost.Children.Add(rb);
        }

        // Padrão: o de maior economia.
        var best = billing.Cycles.OrderByDescending(c => c.Savings).FirstOrDefault();
        // Tag holds the same instance as in Cycles, so reference equality finds it; among equal
        // savings the first cycle wins, and with no cycles nothing is checked and _cycle stays
        // null.
        foreach (RadioButton rb in CycleHost.Children)
            if (rb.Tag == best) rb.IsChecked = true;

        SubscribeButton.IsEnabled = billing.Enabled;
        SubscribeButton.Content = billing.Enabled ? "Assinar" : "Assinaturas em breve";
        SoonPanel.Visibility = billing.Enabled ? Visibility.Collapsed : Visibility.Visible;

        OfferCard.Visibility = Visibility.Visible;
        Ui.FadeIn(OfferCard, 6d, 180);
    }

    private void SelectCycle(BillingCycle c)
    {
        _cycle = c;
        // A price of zero or below shows "Consulte" with no period.
        PriceText.Text = c.Price > 0 ? Money(c.Price) : "Consulte";
        PeriodText.Text = c.Price > 0 ? c.PeriodText : "";
        EquivText.Text = EquivalentText(c);
        SavingsText.Text = c.Savings > 0 ? $"economia de {Money(c.Savings)}" : "";
        SavingsBadge.Visibility = c.Savings > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// For example, 1234.5 becomes "R$ 1.234,50".
    /// </summary>
    internal static string Money(decimal v)
        => $"R$ {v.ToString("N2", PtBr)}";

    /// <summary>Mensal equivalente do ciclo escolhido.</summary>
    internal static string EquivalentText(BillingCycle c)
        => c.Price <= 0 ? "preço atualizado na página de assinatura"
        : c.Months <= 1 ? "cobrança mensal"
        : $"equivale a {Money(c.MonthlyEquivalent)}/mês";

    // -- Ações --

    private void Subscribe_Click(object sender, RoutedEventArgs e)
    {
        if (!_billing.Enabled) return;
        // With no cycle checked it falls back to the first cycle, and with no cycles at all it
        // opens the account page.
        var cycle = _cycle ?? _billing.Cycles.FirstOrDefault();
        MainWindow.OpenUrl(cycle is null ? _billing.AccountUrl : _billing.SubscribeUrl(cycle));
    }

    private void Contact_Click(object sender, RoutedEventArgs e)
        => MainWindow.OpenUrl("mailto:contato@assinaturas.example");

    private void Pay_Click(object sender, RoutedEventArgs e)
        => MainWindow.OpenUrl(_plan?.PayUrl);

    /// <summary>
    /// Tries the plan's own manage URL, then the configured account link, then a fixed address.
    /// </summary>
    private void Manage_Click(object sender, RoutedEventArgs e)
        => MainWindow.OpenUrl(FirstSafe(_plan?.ManageUrl, Services.Hub.Config.Links.Account,
            "https://conta.assinaturas.example/"));

    private void Support_Click(object sender, RoutedEventArgs e)
        => MainWindow.OpenUrl(Services.Hub.Config.Links.Support);

    private void Site_Click(object sender, RoutedEventArgs e)
        => MainWindow.OpenUrl(Services.Hub.Config.Links.Site);

    /// <summary>Sempre a primeira URL que passa pelo allowlist.</summary>
    private static string? FirstSafe(params string?[] urls)
        => urls.FirstOrDefault(MainWindow.IsSafeUrl);
}
