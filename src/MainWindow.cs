/*
 * Builds a search window whose result list fills with installed apps matching the text in the top
 * box once an AppSearchIndex has loaded. The constructor only lays out controls and wires events.
 * OnLoaded fills the index field, and ShowResults reads that field on every keystroke, so results
 * stay empty until loading succeeds and stay empty for good if it fails.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace customMenu
{
    /// <summary>インストール済みアプリを検索するメインウィンドウ</summary>
    public class MainWindow : Window
    {
        private readonly TextBox searchBox = new() { Margin = new Thickness(8) };
        private readonly ListView resultList = new() { Margin = new Thickness(8, 0, 8, 0) };
        private readonly TextBlock statusText = new() { Margin = new Thickness(8), Text = "アプリ一覧を読み込み中..." };

        /// <summary>読み込みが終わるまでは null（検索結果は空のまま）</summary>
        private AppSearchIndex? index;

        public MainWindow()
        {
            // App.TrialRemainingDays is read once here, so the title keeps that count for as long
            // as the window is open.
            Title = $"customMenu（お試し期間残り {App.TrialRemainingDays} 日）";
            Width = 640;
            Height = 480;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            var view = new GridView();
            view.Columns.Add(new GridViewColumn
            {
                Header = "名前",
                Width = 200,
                DisplayMemberBinding = new Binding(nameof(InstalledApp.DisplayName))
            });
            view.Columns.Add(new GridViewColumn
            {
                Header = "パス",
                Width = 400,
                DisplayMemberBinding = new Binding(nameof(InstalledApp.ExecutablePath))
            });
            resultList.View = view;

            var root = new DockPanel();
            DockPanel.SetDock(searchBox, Dock.Top);
            DockPanel.SetDock(statusText, Dock.Bottom);
            root.Children.Add(searchBox);
            root.Children.Add(statusText);
            // By default a DockPanel gives its last child the leftover space, so the list must be
            // added after the docked box and status line.
            root.Children.Add(resultList);
            Content = root;

            // Each text change runs a search on the UI thread against the whole index.
            searchBox.TextChanged += (_, _) => ShowResults();
            Loaded += OnLoaded;
        }

        /// <summary>
        /// BuildAsync runs on its own STA thread, so the window stays responsive while it works.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                index = await AppSearchIndex.BuildAsync();
            }
            catch (Exception ex)
            {
                // On failure index stays null, so every later search shows an empty list.
                statusText.Text = $"アプリ一覧の読み込みに失敗しました: {ex.Message}";
                return;
            }
            statusText.Text = $"{index.Count} 件のアプリが見つかりました";
            // Text typed before the index was ready is searched now.
            ShowResults();
        }

        private void ShowResults()
        {
            // While index is null this sets ItemsSource to null, which shows no rows.
            resultList.ItemsSource = index?.Search(searchBox.Text);
        }
    }
}
