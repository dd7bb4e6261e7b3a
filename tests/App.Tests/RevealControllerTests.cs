using App.Core.Models;
using App.Presentation;

namespace App.Tests;

public sealed class RevealControllerTests
{
    private static Slide SlideWithClickOrders(params int[] orders)
    {
        var slide = new Slide();
        foreach (var order in orders)
            slide.Elements.Add(new SlideElement { ClickOrder = order });
        return slide;
    }

    [Fact]
    public void ClickOrdersStepOverGapsAndRepeats()
    {
        var slide = SlideWithClickOrders(0, 1, 1, 3);

        Assert.Equal(3, RevealController.MaxRevealStep(slide));
        Assert.Equal(1, RevealController.NextClickOrder(slide, 0));
        Assert.Equal(3, RevealController.NextClickOrder(slide, 1));
        Assert.Null(RevealController.NextClickOrder(slide, 3));
        Assert.Equal(1, RevealController.PreviousClickOrder(slide, 3));
        Assert.Equal(0, RevealController.PreviousClickOrder(slide, 1));
        Assert.Null(RevealController.PreviousClickOrder(slide, 0));
    }
}
