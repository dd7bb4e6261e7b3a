using System;
using System.Collections.Generic;

namespace App.Core.Models
{
    /// <summary>One lesson with a deck, kept in parts so the next lesson can resume.</summary>
    public class ClassSession
    {
        public List<SessionPart> Parts { get; set; } = new();
    }

    /// <summary>A part without an end time is the one to resume.</summary>
    public class SessionPart
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int PartNumber { get; set; }
        public int LastSlideIndex { get; set; }
        public DateTime? EndedUtc { get; set; }
    }
}
