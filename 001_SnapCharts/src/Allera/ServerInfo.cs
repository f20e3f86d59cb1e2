/*
 * Field-only records: string details for starting a server process, and a server's tags.
 */
namespace Allera {
    public class ServerStartInfo {
        public string procname;
        public string source_procid;
        public string scenario;
        public string role;
        public string procid;
    }

    public class Server {
        public string[] Tags;
    }
}
