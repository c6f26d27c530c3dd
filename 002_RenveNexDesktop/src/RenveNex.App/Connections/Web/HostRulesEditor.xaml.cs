/*
 * Edits a list of host override rules, each row built in code as a checkbox, pattern box, arrow,
 * target box, port box and remove button. Load replaces every row, and AddRule appends one. Read
 * walks the rows in display order, turns each into a HostOverride, checks it with
 * HostOverrideSet.Validate and stops at the first failure, showing the message in ErrorText.
 * Changed fires whenever a rule is added or a row is edited or removed. While an error is on
 * screen, each edit runs Read again.
 */
using System.Windows;
using System.Collections.Generic;
using System.Windows.Controls;
using RenveNex.Core.Model;
using RenveNex.Core.Web;

namespace RenveNex.App.Connections.Web
{
    public partial class HostRulesEditor
    {
        /// <summary>
        /// Kept in the same order as RowsPanel's children. AddRow and the remove handler update
        /// both together, so Read reports rows in the order they are shown.
        /// </summary>
        private readonly List<Row> _rows = new();

        // Padrão do primeiro campo; podes substituir para sugerir o domínio da ligação.
        public Func<string> DefaultPattern { get; set; } = () => "*";

        public HostRulesEditor() => InitializeComponent();

        public int Count => _rows.Count;

        public event Action? Changed;

        public void Load(IEnumerable<HostOverride> rules)
        {
            // Clears both lists so no stale Row stays behind a removed grid. Load itself never
            // raises Changed.
            _rows.Clear();
            RowsPanel.Children.Clear();
            foreach (var rule in rules) AddRow(rule);
            // Hiding the error stops Edited from revalidating until a later Read finds a new
            // error.
            ErrorText.Visibility = Visibility.Collapsed;
        }

        // O primeiro padrão vem sugerido; os seguintes, vazios.
        public void AddRule()
        {
            // DefaultPattern is called only when the editor is empty. An empty editor gets "*"
            // from the default, and a second rule gets "".
            var row = AddRow(new HostOverride { Pattern = _rows.Count == 0 ? DefaultPattern() : "" });
            (row.Pattern.Text.Length == 0 ? row.Pattern : row.Target).Focus();
            Changed?.Invoke();
        }

        // Foca o destino da primeira regra.
        public void FocusFirst()
        {
            if (_rows.Count > 0) _rows[0].Target.Focus();
        }

        // Pára na primeira regra inválida e devolve o erro e o campo onde está.
        public (List<HostOverride> Rules, string? Error, TextBox? At) Read()
        {
            var rules = new List<HostOverride>();
            string? error = null;
            TextBox? at = null;
            foreach (var row in _rows)
            {
                // A blank port becomes null, which the tooltip describes as keeping the browser's
                // requested port.
                var text = row.Port.Text.Trim();
                int? port = null;
                if (text.Length > 0)
                {
                    // Only text that is not a number stops here, for example "abc" or a value
                    // beyond int range. A number such as 0 or 70000 parses and is left to
                    // Validate.
                    if (!int.TryParse(text, out var number))
                    {
                        at = row.Port;
                        error = "Porta inválida: entre 1 e 65535.";
                        break;
                    }
                    port = number;
                }

                var rule = new HostOverride
                {
                    Pattern = row.Pattern.Text.Trim(),
                    Target = row.Target.Text.Trim(),
                    Port = port,
                    Enabled = row.Enabled.IsChecked == true,
                };
                // A null result means the rule is valid.
                var ruleError = HostOverrideSet.Validate(rule);
                if (ruleError != null)
                {
                    error = ruleError;
                    // O campo culpado: o Pedido se o padrão falha sozinho; a Porta se está fora do intervalo;
                    // senão o Destino.
                    at = HostOverrideSet.Validate(new HostOverride { Pattern = rule.Pattern, Target = "127.0.0.1" }) != null
                        ? row.Pattern
                        : rule.Port is < 1 or > 65535 ? row.Port : row.Target;
                    break;
                }
                // On an error the returned list holds only the rules before the failing row.
                rules.Add(rule);
            }

            // Every call updates the error display, including calls made only to collect the
            // rules.
            ErrorText.Text = error ?? "";
            ErrorText.Visibility = error == null ? Visibility.Collapsed : Visibility.Visible;
            return (rules, error, at);
        }

        private void Add_Click(object sender, RoutedEventArgs e) => AddRule();

        private Row AddRow(HostOverride rule)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            // There are six columns: checkbox, pattern, arrow, target, port and remove button.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });

            var enabled = new System.Windows.Controls.CheckBox
            {
                IsChecked = rule.Enabled, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Regra ativa"
            };
            var pattern = new TextBox { Text = rule.Pattern, Padding = new Thickness(9, 6, 9, 6) };
            var arrow = new TextBlock
            {
                Text = "→", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            // A resource reference rather than a fixed brush, so a theme change updates the
            // colour.
            arrow.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            var target = new TextBox { Text = rule.Target, Padding = new Thickness(9, 6, 9, 6) };
            var port = new TextBox
            {
                Text = rule.Port?.ToString() ?? "", Padding = new Thickness(9, 6, 9, 6), Margin = new Thickness(6, 0, 0, 0),
                ToolTip = "Em branco mantém a porta pedida pelo browser"
            };
            var remove = new System.Windows.Controls.Button { Padding = new Thickness(5), Margin = new Thickness(4, 0, 0, 0), ToolTip = "Remover regra", VerticalAlignment = VerticalAlignment.Center };
            var icon = new System.Windows.Shapes.Path
            {
                Data = (System.Windows.Media.Geometry)FindResource("IconTrash"),
                Width = 13,
                Height = 13,
            };
            icon.SetResourceReference(FrameworkElement.StyleProperty, "Icon");
            icon.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Muted");
            remove.Content = icon;
            remove.SetResourceReference(System.Windows.Controls.Control.StyleProperty, "Ghost");

            Grid.SetColumn(enabled, 0);
            Grid.SetColumn(pattern, 1);
            Grid.SetColumn(arrow, 2);
            Grid.SetColumn(target, 3);
            Grid.SetColumn(port, 4);
            Grid.SetColumn(remove, 5);
            row.Children.Add(enabled);
            row.Children.Add(pattern);
            row.Children.Add(arrow);
            row.Children.Add(target);
            row.Children.Add(port);
            row.Children.Add(remove);

            var control = new Row(enabled, pattern, target, port);
            _rows.Add(control);
            RowsPanel.Children.Add(row);

            // The closure captures this row's Row and Grid, so only this pair is removed.
            remove.Click += (_, _) =>
            {
                _rows.Remove(control);
                RowsPanel.Children.Remove(row);
                Edited();
            };
            // Handlers are attached after the initial text and check state are set, so building
            // rows raises no Changed.
            foreach (var box in new[] { pattern, target, port })
            {
                box.TextChanged += (_, _) => Edited();
            }
            enabled.Checked += (_, _) => Edited();
            enabled.Unchecked += (_, _) => Edited();
            return control;
        }

        // Enquanto há um erro à vista, cada edição volta a validar.
        private void Edited()
        {
            // Once the user fixes the field, this Read finds no error and hides the message.
            if (ErrorText.Visibility == Visibility.Visible) Read();
            Changed?.Invoke();
        }

        /// <summary>
        /// Holds only the input controls that Read needs, without the arrow or the remove button.
        /// </summary>
        private sealed record Row(System.Windows.Controls.CheckBox Enabled, TextBox Pattern, TextBox Target, TextBox Port);
    }
}
