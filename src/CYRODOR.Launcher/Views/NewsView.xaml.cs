/*
 * When shown, loads the changelog from DataCache, binds it, shows an error or an empty-list note,
 * then swaps the skeleton for the list.
 */
using System.Windows.Controls;
using CYRODOR.Launcher.Services;

namespace CYRODOR.Launcher.Views;

/// <summary>Aba Novidades: o changelog inteiro, da versão mais nova para a mais antiga.</summary>
public partial class NewsView : UserControl
{
    public NewsView()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            var entries = await DataCache.Changelog();
            Entries.ItemsSource = entries;
            // An error takes precedence over the empty note.
            if (DataCache.ChangelogError is not null)
                Ui.Show(Message, "Não foi possível carregar as novidades: " + DataCache.ChangelogError, true);
            else if (entries.Count == 0)
                Ui.Show(Message, "Nenhuma novidade publicada ainda.");
            Ui.Reveal(Skeleton, Entries);
        };
    }
}
