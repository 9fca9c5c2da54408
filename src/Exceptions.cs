using System;

namespace TtCmd
{
    // The window is closing: unwinds every prompt back to Program.Run.
    internal sealed class QuitException : Exception { }

    // /leave: unwinds out of the session to the Main Menu.
    internal sealed class LeaveException : Exception { }
}
