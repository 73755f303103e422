using System.Text.Json.Serialization;

namespace customMenu
{
    /// <summary>
    /// カスタムメニューのバックアップデータモデル
    /// </summary>
    public class BackupData
    {
        /// <summary>
        /// バックアップを作成した日時
        /// </summary>
        [JsonPropertyName("backupDate")]
        public DateTime BackupDate { get; set; }

        /// <summary>
        /// バックアップを作成した時点でクラシック形式の右クリックメニューが有効だったかどうか
        /// </summary>
        [JsonPropertyName("classicContextMenuEnabled")]
        public bool ClassicContextMenuEnabled { get; set; } = false;

        /// <summary>
        /// バックアップファイルのバージョン情報
        /// </summary>
        [JsonPropertyName("version")]
        public string Version { get; set; } = "1.3";

        /// <summary>
        /// バックアップに含まれるメニュー項目のリスト
        /// </summary>
        [JsonPropertyName("menuItems")]
        public List<BackupMenuItem> MenuItems { get; set; } = new();
    }

    /// <summary>
    /// バックアップされたメニュー項目のモデル
    /// </summary>
    public class BackupMenuItem
    {
        /// <summary>
        /// 右クリックメニューに表示される項目名
        /// </summary>
        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// 実行されるコマンド（実行ファイルのパス）
        /// </summary>
        [JsonPropertyName("command")]
        public string Command { get; set; } = string.Empty;

        /// <summary>
        /// コマンドに渡される引数
        /// </summary>
        [JsonPropertyName("arguments")]
        public string Arguments { get; set; } = string.Empty;

        /// <summary>
        /// メニューが適用される対象のリスト（*：すべてのファイル、Directory：フォルダなど）
        /// </summary>
        [JsonPropertyName("targets")]
        public List<string> Targets { get; set; } = new();
    }

    /// <summary>
    /// 隠しメニュー項目全体のデータモデル。
    /// </summary>
    public class HiddenMenuData
    {
        /// <summary>
        /// 非表示にしている項目のリスト
        /// </summary>
        [JsonPropertyName("items")]
        public List<HiddenMenuEntry> Items { get; set; } = new();
    }

    /// <summary>
    /// 非表示項目1件
    /// </summary>
    public class HiddenMenuEntry
    {
        /// <summary>
        /// メニューに表示される名称
        /// </summary>
        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// 項目のコマンド
        /// </summary>
        [JsonPropertyName("rawCommand")]
        public string RawCommand { get; set; } = string.Empty;

        /// <summary>
        /// 対象キー（"*"・"Directory"・"Directory\\Background" など）
        /// </summary>
        [JsonPropertyName("targetKey")]
        public string TargetKey { get; set; } = string.Empty;

        /// <summary>
        /// 項目のレジストリキーパス
        /// </summary>
        [JsonPropertyName("registryKeyPath")]
        public string RegistryKeyPath { get; set; } = string.Empty;
    }
}
