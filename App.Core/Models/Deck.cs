using System;
using System.Collections.Generic;

namespace App.Core.Models
{
    /// <summary>
    /// One imported presentation with its class sessions; the id exists before the first save so
    /// slides can point at it.
    /// </summary>
    public class Deck
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Title { get; set; } = "";
        public TransitionType DefaultTransition { get; set; } = TransitionType.Fade;
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
        public DateTime ModifiedUtc { get; set; } = DateTime.UtcNow;
        public List<Slide> Slides { get; set; } = new();
        public List<ClassSession> Sessions { get; set; } = new();
    }
}
