/*
 * Enumerates the screens the shell view model can switch between.
 */
namespace Diskaroo.ViewModels;

public enum ShellScreen { Loading, Welcome, SignIn, Gift, Main, Settings }
