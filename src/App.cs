/*
 * Starts the application only after a trial check. The check is awaited while the app is kept
 * alive by explicit shutdown. An active trial stores the remaining days and may show a notice
 * before the main window opens. An expired trial or a connection error shows a dialog and ends the
 * process. The remaining days are kept in a static property for other code to read.
 */
using System.Windows;
using TrialGuard;

namespace customMenu
{
    public class App : Application
    {
        /// <summary>起動時に取得した残日数</summary>
        public static int TrialRemainingDays { get; private set; }

        protected override async void OnStartup(StartupEventArgs e)
        {
            // 認証ウィンドウ表示のため一時的に明示シャットダウンへ
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            var config = new TrialConfig
            {
                AppName = "customMenu",
                SupabaseUrl = "https://trial-service.example",
                SupabaseAnonKey = "YOUR_SUPABASE_ANON_KEY",
                TrialDays = 5
            };

            TrialResult result;
            try
            {
                result = await TrialManager.CheckAsync(config);
            }
            catch (ArgumentException ex)
            {
                // 設定タイポ・空文字などは無料試用扱いにしない
                MessageBox.Show(
                    $"認証サービスの設定エラー: {ex.Message}",
                    "設定エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                // Returning right after Shutdown keeps base.OnStartup and the main window from
                // being reached on a configuration error.
                Shutdown();
                return;
            }

            // A status value not listed here falls through and starts the app as if it were
            // active.
            switch (result.Status)
            {
                case TrialStatus.Active:
                    // Set only in this branch, so it stays 0 in any run that reaches the main
                    // window without an Active status.
                    TrialRemainingDays = result.RemainingDays;
                    if (result.RemainingDays <= 5)
                    {
                        MessageBox.Show(
                            $"お試し期間残り {result.RemainingDays} 日です。",
                            "お知らせ", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    break;

                case TrialStatus.Expired:
                    // ShowDialog blocks until the expired window closes; only then does the
                    // process shut down.
                    new TrialExpiredWindow().ShowDialog();
                    Shutdown();
                    return;

                case TrialStatus.Error:
                    MessageBox.Show(
                        "認証サーバに接続できませんでした。ネットワークを確認してください。",
                        "ネットワークエラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    Shutdown();
                    return;
            }

            base.OnStartup(e);
            var mainWindow = new MainWindow();
            MainWindow = mainWindow;
            // Restored only after MainWindow is assigned, so closing it ends the app; under
            // explicit shutdown, closing the earlier dialogs could not.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            mainWindow.Show();
        }
    }
}
