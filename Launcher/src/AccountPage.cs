/// <summary>
/// The pages LauncherForm shows on its surface panel; Login comes first, so it is the default.
/// </summary>
internal enum AccountPage { Login, Register, ConfirmEmail, Recover, ResetPassword, Home }
