namespace TaldaTo.Diagnostics;

/// <summary>
/// 診断レポート送信画面の固定文言 (diagnostic-report spec §3)。
/// </summary>
public static class ManualReportCopy
{
    /// <summary>起点ボタンのラベル。</summary>
    public const string Label = "Send Diagnostic Report";

    /// <summary>送信中の一行表示。</summary>
    public const string Sending = "Sending…";

    /// <summary>送信された直後。見出し。</summary>
    public const string SentTitle = "Diagnostic report sent";

    /// <summary>送信された直後。本文。</summary>
    public const string SentBody = "Share this code with support so we can find your report:";

    /// <summary>コードをクリップボードへコピーするボタンのラベル。</summary>
    public const string CopyCode = "Copy code";

    /// <summary>コードのコピー直後の一行表示。</summary>
    public const string Copied = "Copied";

    /// <summary>成功画面を閉じるボタンのラベル。</summary>
    public const string Done = "Done";

    /// <summary>失敗画面の見出し。</summary>
    public const string FailedTitle = "Couldn't send diagnostic report";

    /// <summary>
    /// 送信失敗の詳細文言が作れないときの一文。
    /// </summary>
    public const string FailedFallback = "Something went wrong. Please try again.";

    /// <summary>失敗画面の再送ボタン。</summary>
    public const string TryAgain = "Try again";
}

/// <summary>初回作成のみ条文を出す有効/無効スイッチの結果 (diagnostic-report spec §3.2)。</summary>
public enum ConsentToggleResult
{
    /// <summary>条文は出なかった（既存ファイルの切り替え）。</summary>
    Updated,
    /// <summary>有効で作成した。保存済みの条文（opt-out）を表示する義務がある。</summary>
    NeedsOptOutNote,
    /// <summary>無効のまま作成しただけ。送信まではネットワークに出ない旨の約束（EU opt-in）。</summary>
    NeedsEuOptInNote,
    /// <summary>The opt-out was asked for while reports are on: it waits for ConfirmOptOutAsync (or KeepEnabledAsync).</summary>
    ConfirmationRequired,
}

/// <summary>端緒エントリ記録の成否 (diagnostic-report spec §4.1-3)。</summary>
public enum BreadcrumbVerdict
{
    /// <summary>端緒エントリを積めた。</summary>
    Kept,
    /// <summary>診断はオフだった。残らないのは正しい拒否であり、失敗扱いしない。</summary>
    Skipped,
    /// <summary>上限で積めなかった。</summary>
    Rejected,
}

/// <summary>UI スレッドへの払い出し口 (diagnostic-report spec §4.1-3)。</summary>
public interface IUiThreadInvoker
{
    /// <summary>
    /// True when the caller is already on the UI thread, so it can run work inline instead of
    /// queueing it through Post.
    /// </summary>
    bool CheckAccess();
    /// <summary>
    /// Queuing can fail, which the returned bool reports; callers must check it rather than assume
    /// the action was accepted for the UI thread.
    /// </summary>
    bool Post(Action action);
}
