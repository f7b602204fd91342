/*
 * Declares two UI enums: account form fields and options window tabs.
 */
namespace Belvoro.Launcher.Ui;

internal enum AccountField
{
    Login = 0,
    Password = 1,
    Confirmation = 2,
}

internal enum OptionsTab
{
    General = 0,
    Packs = 1,
    GameDirectory = 2,
}
