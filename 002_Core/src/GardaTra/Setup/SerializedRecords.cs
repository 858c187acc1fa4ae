/*
 * Plain data shapes for the setup's JSON files, with public members named as the JSON keys.
 * Payload lists a package's files, Installed the files recorded for an install, and Journal the
 * file, link and value backups of a run.
 */
using System.Collections.Generic;
namespace GardaTra.Setup {
    sealed class PayloadFile {
        public string name { get; set; }
        public string resource { get; set; }
        public string sha256 { get; set; }
        public long bytes { get; set; }
    }
    sealed class Payload {
        public int schema { get; set; }
        public string product { get; set; }
        public string version { get; set; }
        public string testRoot { get; set; }
        public string releaseMode { get; set; }
        public string publisherCertificateSha256 { get; set; }
        public string legalRevision { get; set; }
        public List<PayloadFile> files { get; set; }
    }
    sealed class Installed {
        public int schema;
        public string product,version,owner,setupHash;
        public List<PayloadFile> files;
    }
    sealed class FileBackup { public string name; public bool existed; public string backup,hash; }
    sealed class LinkBackup { public string path; public bool existed; public string backup,hash; }
    sealed class ValueBackup {
        public string key,name;
        public bool existed;
        public string kind;
        /// <summary>
        /// Because this is typed as object, after a JSON round trip it holds whatever type the
        /// serializer builds for that JSON value, not necessarily the type that was written.
        /// </summary>
        public object value;
        public bool afterExisted;
        public string afterKind;
        public object after;
    }
    sealed class Journal {
        public int schema;
        public string product,owner;
        public bool committed;
        public List<FileBackup> files;
        public List<LinkBackup> links;
        public List<ValueBackup> values;
    }
}
