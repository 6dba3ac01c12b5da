using System.Collections.Generic;

namespace TokenVault_management.Models
{
    /// <summary>
    /// The backend's common answer; each call fills only the members it has.
    /// </summary>
    public class Response
    {
        public int r { get; set; }
        public object m { get; set; }
        public int count { get; set; }
        public string[] QRData { get; set; }
        public object d { get; set; }
        public object data { get; set; }
        public object info { get; set; }
        public List<string> failInfo { get; set; }
        public List<string> error { get; set; }
    }
}
