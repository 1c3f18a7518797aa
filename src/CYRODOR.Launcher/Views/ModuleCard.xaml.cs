/*
 * Fills a collapsible card from one PluginModule: the constructor sets name, tool count,
 * description and macro list once. Header clicks flip IsExpanded, which keeps body visibility and
 * arrow glyph in step.
 */
using System.Windows;
using System.Windows.Controls;
using CYRODOR.Launcher.Models;

namespace CYRODOR.Launcher.Views;

/// <summary>Cartão dobrável de um módulo do plugin na Home: o nome e, aberto, as ferramentas.</summary>
public partial class ModuleCard : UserControl
{
    public ModuleCard(PluginModule module)
    {
        InitializeComponent();
        NameText.Text = module.Name;
        // Exactly one macro gives the singular label; zero or more than one uses the plural.
        CountText.Text = module.Macros.Count == 1 ? "1 ferramenta" : $"{module.Macros.Count} ferramentas";
        DescriptionText.Text = module.Description;
        Macros.ItemsSource = module.Macros;
    }

    public bool IsExpanded
    {
        // The state is read back from Body's visibility, so no separate field needs syncing.
        get => Body.Visibility == Visibility.Visible;
        set
        {
            Body.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            Arrow.Text = value ? "▾" : "▸";
        }
    }

    private void Header_Click(object sender, RoutedEventArgs e) => IsExpanded = !IsExpanded;
}
