/*
 * A Windows Forms control whose window procedure catches the client-event message, fetches one
 * message from the TeamTalk instance given at construction, and hands it back to that instance's
 * ProcessMsg, while every other message goes to the base class.
 */
using System.Windows.Forms;

namespace c_tt
{
    class MyEventHandler : UserControl
    {
        public const int WM_TEAMTALK_CLIENTEVENT = 0x8001;

        protected BearWare.TeamTalkBase m_tt;

        public MyEventHandler(BearWare.TeamTalkBase tt)
        {
            m_tt = tt;
        }

        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case WM_TEAMTALK_CLIENTEVENT:
                    {
                        BearWare.TTMessage msg = new BearWare.TTMessage();
                        // ProcessMsg runs only when GetMessage returns true, so each window
                        // message leads to at most one ProcessMsg call.
                        if (m_tt.GetMessage(ref msg, 0))
                            m_tt.ProcessMsg(msg);
                    }
                    break;
                default:
                    // Let the base class handle the message.
                    base.WndProc(ref m);
                    break;
            }
        }
    }
}
