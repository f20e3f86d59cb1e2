namespace Allera {
    /// <summary>
    /// What a login-type call answers: the account when the login went through, or a queue token
    /// when the service is full and the caller has to check again later (see QueueCheck).
    /// </summary>
    public class AccountOrQueueToken {
        public Account Account;
        public QueueToken QueueToken;

        public bool IsQueueToken {
            get { return QueueToken != null; }
        }
    }
}
