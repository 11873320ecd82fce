// Stands in for GirCore.WebKit-6.0's enums: WebKitLoadEvent, WebKitPolicyDecisionType,
// WebKitPrintOperationResponse and WebKitWebProcessTerminationReason (same values as the C enums).
namespace WebKit;

public enum LoadEvent { Started = 0, Redirected = 1, Committed = 2, Finished = 3 }

public enum PolicyDecisionType { NavigationAction = 0, NewWindowAction = 1, Response = 2 }

public enum PrintOperationResponse { Print = 0, Cancel = 1 }

public enum WebProcessTerminationReason { Crashed = 0, ExceededMemoryLimit = 1, TerminatedByApi = 2 }
