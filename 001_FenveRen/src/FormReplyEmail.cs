using System;

namespace FenveRen
{
    /// <summary>
    /// The typed answer to an email: the compose window and its sending, with the message sent as
    /// a response to that email (RespondingToEmailUID) and the email marked replied. Global knows
    /// it as EmailReplyForm, so an idle logout sends it once through MessageSendUserIdleTooLong.
    /// </summary>
    public class FormReplyEmail : FormComposeEmail
    {
        public FormReplyEmail(Contact c, Email emailToReplyTo)
            : base(c)
        {
            m_emailToReplyTo = emailToReplyTo;

            // The compose constructor registered this window as the compose form.
            Global.EmailComposeForm = null;
            Global.EmailReplyForm = this;
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            Global.EmailReplyForm = null;
        }
    }
}
