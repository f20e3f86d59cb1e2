/*
 * Field-only record grouping an upload's ID with its upload, finish and download URLs.
 */
namespace Allera {
    public class UploadSlot {
        public string upload_url;
        public string finish_url;
        public string download_url;
        public string uploadid;
    }
}
