using System;
using System.Collections.Generic;

namespace App.Core.Models
{
    /// <summary>
    /// A single freehand pen stroke drawn by the presenter.
    /// Points are normalized (0.0–1.0) so strokes scale to any screen resolution.
    /// </summary>
    public class AnnotationStroke
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid SlideId { get; set; }
        public Guid? SessionPartId { get; set; }
        /// <summary>
        /// Each coordinate is a fraction of the slide size, e.g. x 0.5 on a 1920-wide screen is
        /// pixel 960.
        /// </summary>
        public List<NormalizedPoint> Points { get; set; } = new();
        /// <summary>
        /// Hex color string, defaulting to black.
        /// </summary>
        public string Color { get; set; } = "#000000";
        public ToolType Tool { get; set; }
        public double Thickness { get; set; }
        public bool IsLocked { get; set; } = false;
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    }
}
