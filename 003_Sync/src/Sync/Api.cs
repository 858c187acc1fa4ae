/*
 * Plain data holders for results of remote service calls: an authentication session, a single
 * remote item, and a page of remote items with generation and cursor strings, each flagged by
 * Succeeded. ServiceException carries a description with status and sub codes, and FileEntry
 * records one local file or folder entry.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Sync
{
    sealed class AuthSession
    {
        public bool Succeeded { get; set; } = false;
        public string deviceId { get; set; } = null;
        public string accessToken { get; set; } = null;
        public string refreshToken { get; set; } = null;
        public int expiresIn { get; set; } = 0;
        public Dictionary<string, object> User { get; set; } = null;
    }
    sealed class ItemResult
    {
        public bool Succeeded { get; set; } = false;
        public CloudSync.RemoteItem Item { get; set; } = null;
    }
    sealed class ItemPage
    {
        public bool Succeeded { get; set; } = false;
        public List<CloudSync.RemoteItem> items { get; set; } = null;
        public string generation { get; set; } = null;
        public string nextCursor { get; set; } = null;
    }
    sealed class ServiceException : Exception
    {
        internal readonly string description;
        internal readonly int statusCode;
        internal readonly int subCode;
        /// <summary>
        /// The description also becomes the exception's Message through the base constructor;
        /// statusCode and subCode stay 0 when a caller omits them.
        /// </summary>
        internal ServiceException(string description, int statusCode = 0, int subCode = 0)
            : base(description)
        {
            this.description = description;
            this.statusCode = statusCode;
            this.subCode = subCode;
        }
    }
    sealed class FileEntry
    {
        /// <summary>
        /// All four strings start as null and the flags as false until a caller assigns them.
        /// </summary>
        internal string Relative, ParentRelative, LeafName, FileId;
        internal bool IsFolder, IsPlaceholder, IsDehydrated;
        internal long Size;
    }
}
