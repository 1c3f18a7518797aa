using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CYRODOR.Launcher.Models;

namespace CYRODOR.Launcher;

/// <summary>Pequenos auxiliares de tela usados por todas as views.</summary>
public static class Ui
{
    /// <summary>Cor do tema vigente (Accent, Ok, Error…).</summary>
    public static Brush Res(string key) => (Brush)Application.Current.FindResource(key);

    /// <summary>Mostra a mensagem (vermelha se erro); sem texto, esconde.</summary>
    public static void Show(TextBlock target, string? text, bool error = false)
    {
        target.Text = text ?? "";
        target.SetResourceReference(TextBlock.ForegroundProperty, error ? "Error" : "Ok");
        target.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Trava a área e mostra a ampulheta enquanto o trabalho roda.</summary>
    public static async Task Busy(FrameworkElement area, Func<Task> work)
    {
        area.IsEnabled = false;
        var cursor = area.Cursor;
        area.Cursor = Cursors.Wait;
        try { await work(); }
        finally
        {
            area.Cursor = cursor;
            area.IsEnabled = true;
        }
    }

    /// <summary>Troca o esqueleto de carregamento pelo conteúdo.</summary>
    public static void Reveal(UIElement skeleton, UIElement content)
    {
        if (content.Visibility == Visibility.Visible) return;
        skeleton.Visibility = Visibility.Collapsed;
        content.Visibility = Visibility.Visible;
        FadeIn(content);
    }

    /// <summary>Aparece subindo <paramref name="offsetY"/> pixels em <paramref name="ms"/> milissegundos.</summary>
    public static void FadeIn(UIElement element, double offsetY = 4, int ms = 160)
    {
        var duration = TimeSpan.FromMilliseconds(ms);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var move = new TranslateTransform(0, offsetY);
        element.RenderTransform = move;
        move.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(offsetY, 0, duration) { EasingFunction = ease });
        element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, duration) { EasingFunction = ease });
    }

    /// <summary>Selo do status da assinatura: texto e cores.</summary>
    public static void SetBadge(Border badge, TextBlock text, SubscriptionStatus status, string? raw)
    {
        var (label, color) = status switch
        {
            SubscriptionStatus.Active => ("Ativa", "Ok"),
            SubscriptionStatus.Trialing => ("Em teste", "Ok"),
            SubscriptionStatus.PastDue => ("Pagamento pendente", "Warn"),
            SubscriptionStatus.Pending => ("Aguardando pagamento", "Warn"),
            SubscriptionStatus.Suspended => ("Suspensa", "Error"),
            SubscriptionStatus.Cancelled => ("Cancelada", "Error"),
            SubscriptionStatus.Expired => ("Vencida", "Error"),
            SubscriptionStatus.None => ("Sem assinatura", "Error"),
            _ => (string.IsNullOrWhiteSpace(raw) ? status.ToString() : raw, "Warn"),
        };
        text.Text = label;
        text.SetResourceReference(TextBlock.ForegroundProperty, color);
        badge.SetResourceReference(Border.BackgroundProperty, color == "Ok" ? "OkSoft" : color == "Error" ? "ErrorSoft" : "AccentSoft");
    }

    /// <summary>Dias que faltam até a data (arredonda para cima; vencida ou sem data = 0).</summary>
    public static int DaysLeft(DateTimeOffset? until)
        => until is { } u ? Math.Max(0, (int)Math.Ceiling((u - DateTimeOffset.Now).TotalDays)) : 0;

    /// <summary>Iniciais do avatar: primeiro e último nome, ou a 1ª letra do e-mail.</summary>
    public static string Initials(string? name, string? email)
    {
        var parts = (name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length > 0)
            return (parts[0][..1] + (parts.Length > 1 ? parts[^1][..1] : "")).ToUpperInvariant();
        return string.IsNullOrEmpty(email) ? "?" : email[..1].ToUpperInvariant();
    }

    /// <summary>Configura o objeto dentro de uma expressão (montagem de telas em código).</summary>
    public static T Apply<T>(this T target, Action<T> configure)
    {
        configure(target);
        return target;
    }
}
