/*
 * Builds a welcome panel of three cards, each of which reports a settings key through the supplied
 * callback. The flag chooses whether the portrait or the seal image is shown.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace DaltaTra;

public partial class Welcome: UserControl
{
   internal Welcome(bool portrait, Action<string> go)
   {
      InitializeComponent();
      if (!portrait)
      {
         Portrait.Visibility = Visibility.Collapsed;
         Seal.Visibility = Visibility.Visible;
      }
      // Each card is a flat button whose content is a DockPanel: the number sits on the left, the
      // arrow is docked right, and the label and hint fill the rest. Clicking passes the key, such
      // as "Bar", to go.
      void link(string key, string number, string label, string hint)
      {
         var item = new DockPanel();
         item.Children.Add(new TextBlock {Text = number, Width = 36, FontFamily = (System.Windows.Media.FontFamily)FindResource("Serif"),
                           Foreground = (System.Windows.Media.Brush)FindResource("Petal"), FontSize = 19,
                           VerticalAlignment = VerticalAlignment.Center});
         var arrow = new TextBlock {Text = "\uE76C", FontFamily = (System.Windows.Media.FontFamily)FindResource("Glyphs"),
                           Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center};
         // The arrow is docked and added before the text stack because a DockPanel's last child
         // fills the remaining space, so the stack must come last.
         DockPanel.SetDock(arrow, Dock.Right);
         item.Children.Add(arrow);
         item.Children.Add(new StackPanel {Children =
         {
            new TextBlock {Text = label},
            new TextBlock {Text = hint, TextWrapping = TextWrapping.Wrap, FontSize = 14,
                           Foreground = (System.Windows.Media.Brush)FindResource("Dim")},
         }});
         var card = new Button {Style = (Style)FindResource("Flat"), Content = item,
                           HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(7, 7, 10, 7)};
         // Screen readers get the label as the name and the hint as help text, since the visible
         // content is several separate text blocks.
         AutomationProperties.SetName(card, label);
         AutomationProperties.SetHelpText(card, hint);
         card.Click += (_, _) => go(key);
         Links.Children.Add(card);
      }
      link("Bar", "01", "Bar & dock", "Drag your apps into order. Touch the bottom edge to reveal a hidden dock.");
      link("Her", "02", "Femme Seltabex", "Right-click her for her menu. Choose her size, chatter and voice here.");
      link("Sounds", "03", "Sounds", "Quiet the interface here. Music has its own page.");
   }
}
