namespace customMenu
{
    /// <summary>エントリポイント</summary>
    public static class Program
    {
        /// <summary>
        /// App.OnStartup runs the trial check and opens the main window, so Main only runs App.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            new App().Run();
        }
    }
}
