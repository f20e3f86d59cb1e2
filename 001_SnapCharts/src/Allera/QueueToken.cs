/*
 * Records a user's position in a queue and when to check again.
 */
namespace Allera {
    public class QueueToken {
        public string QueueId;
        public GeneralID UserId;
        public int QueuePosition;
        public System.DateTime CheckAgainAt;
    }
}
