namespace NorlaTo.Services;

/// <summary>How far a scripted update validation goes: check only, download, apply and restart, or verify after that restart.</summary>
public enum UpdateValidationAction { Check, Download, Apply, VerifyApply }
