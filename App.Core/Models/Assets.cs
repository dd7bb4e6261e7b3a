/*
 * Describes an asset library in two levels: subjects that each hold a list of topics, each with a
 * name, folder name and order number, and the files inside a topic, each with its name, full path,
 * kind and time added.
 */
using System;
using System.Collections.Generic;

namespace App.Core.Models
{
    public class AssetSubject
    {
        /// <summary>
        /// Each new instance draws its own id, so subjects built without an assigned id never share
        /// one.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = "";
        public string FolderName { get; set; } = "";
        public int Order { get; set; }
        public List<AssetTopic> Topics { get; set; } = new();
    }

    public class AssetTopic
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = "";
        public string FolderName { get; set; } = "";
        public int Order { get; set; }
    }

    /// <summary>Read from the topic folder each time, never stored in the manifest.</summary>
    public class AssetItem
    {
        public string FileName { get; set; } = "";
        public string AbsolutePath { get; set; } = "";
        public AssetKind Kind { get; set; }
        public DateTime AddedUtc { get; set; }
    }
}
