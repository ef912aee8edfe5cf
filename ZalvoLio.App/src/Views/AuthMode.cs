/*
 * Names the three authentication modes; SignIn is the default value.
 */
namespace ZalvoLio.App.Views;
internal enum AuthMode { SignIn, SignUp, ResetPassword }
