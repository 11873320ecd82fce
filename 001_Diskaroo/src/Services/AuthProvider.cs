/*
 * Lists the sign-in providers: Apple, Google or email.
 */
using TaldaTo;

namespace Diskaroo.Services;

public enum AuthProvider { Apple, Google, Email }
