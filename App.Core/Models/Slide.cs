using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using App.Core.Mvvm;

namespace App.Core.Models
{
    /// <summary>
    /// A slide's background colour can be changed while it is on screen, so that property
    /// notifies; the element collection notifies on its own.
    /// </summary>
    public class Slide : ObservableObject
    {
        private string? _backgroundColor;

        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid DeckId { get; set; }
        public int Order { get; set; }
        public SlideType Type { get; set; }
        public string? StaticImagePath { get; set; }
        public string? BackgroundImagePath { get; set; }
        public string? BackgroundColor { get => _backgroundColor; set => SetProperty(ref _backgroundColor, value); }
        public TransitionType? TransitionOverride { get; set; }
        public bool CreatedBlank { get; set; }
        public bool ContentLayoutModified { get; set; }
        public List<Guid>? PreMoveAnnotationIds { get; set; }
        public double? ZoomScale { get; set; }
        public double? ZoomPanX { get; set; }
        public double? ZoomPanY { get; set; }
        public ObservableCollection<SlideElement> Elements { get; set; } = new();
        public List<AnnotationStroke> Annotations { get; set; } = new();
    }
}
