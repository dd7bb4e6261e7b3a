/*
 * Holds the list of asset subjects, which starts empty rather than null.
 */
using System.Collections.Generic;

namespace App.Core.Models
{
    public class AssetManifest
    {
        public List<AssetSubject> Subjects { get; set; } = new();
    }
}
