/*
 * Field-only records: messages with a string-keyed body, and a result bundling messages with
 * locked user ID strings.
 */
using System.Collections.Generic;

namespace Allera {
    public class ServerMessage {
        public Dictionary<string, object> message;
        public int created_at;
        public int msgid;
        public string procid;
    }

    public class ProcUpdateAdditionalResult {
        public ServerMessage[] messages;
        public string[] lockedUserIds;
    }
}
