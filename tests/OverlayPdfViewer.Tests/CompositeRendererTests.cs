/*
 * Checks how CompositeRenderer stacks page layers and how LayerCollection reorders them. Each
 * layer from Solid is filled with one opaque colour, so a single sampled pixel shows which layer
 * ended on top.
 */
using OverlayPdfViewer.Core;

namespace OverlayPdfViewer.Tests
{
    public class CompositeRendererTests
    {
        /// <summary>
        /// Each layer is a square of one colour, 4 px by default, with Opacity set to 1.
        /// </summary>
        private static PageLayer Solid(int pageIndex, Color color, int size = 4)
        {
            var bmp = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bmp))
                g.Clear(color);
            return new PageLayer(pageIndex, bmp) { Opacity = 1f };
        }

        [Fact]
        public void CheckedPagesAreStackedWithLaterOnTop()
        {
            var layers = new List<PageLayer> { Solid(0, Color.Red), Solid(1, Color.Blue) };
            using (var both = CompositeRenderer.Render(layers))
                Assert.Equal(Color.Blue.ToArgb(), both.GetPixel(1, 1).ToArgb());

            // Hiding the blue top layer must leave red showing, so a hidden layer is skipped
            // rather than drawn.
            layers[1].Visible = false;
            using var first = CompositeRenderer.Render(layers);
            Assert.Equal(Color.Red.ToArgb(), first.GetPixel(1, 1).ToArgb());
        }

        [Fact]
        public void OpacityScalesTheLayersAlpha()
        {
            var layer = Solid(0, Color.Red);
            // 0.35 × 255 = 89.25, hence the alpha range 88 to 90, while red is expected to stay
            // near 255 and not be scaled by the opacity.
            layer.Opacity = 35 / 100f;

            using var result = CompositeRenderer.Render(new[] { layer });
            var pixel = result.GetPixel(1, 1);
            Assert.InRange(pixel.A, 88, 90);
            Assert.InRange(pixel.R, 250, 255);
        }

        [Fact]
        public void CanvasTakesTheFirstVisibleLayersSize()
        {
            var hidden = Solid(0, Color.Green, 8);
            hidden.Visible = false;
            var transparent = Solid(1, Color.Green, 6);
            transparent.Opacity = 0f;

            // The hidden 8 px layer and the opacity-0 6 px layer are passed over, so red's 4 px
            // sets the canvas, and the 10 px blue is clipped to that size but still drawn on top.
            using var result = CompositeRenderer.Render(new[] { hidden, transparent, Solid(2, Color.Red), Solid(3, Color.Blue, 10) });
            Assert.Equal(new Size(4, 4), result.Size);
            Assert.Equal(Color.Blue.ToArgb(), result.GetPixel(3, 3).ToArgb());
        }

        [Fact]
        public void ThrowsWhenNothingIsVisible()
        {
            var hidden = Solid(0, Color.Red);
            hidden.Visible = false;
            var transparent = Solid(1, Color.Red);
            transparent.Opacity = 0f;

            Assert.Throws<ArgumentException>(() => CompositeRenderer.Render(new[] { hidden, transparent }));
        }

        [Fact]
        public void MovingALayerChangesWhichIsOnTop()
        {
            var layers = new LayerCollection { Solid(0, Color.Red), Solid(1, Color.Blue) };
            // Move(1, 0) puts the blue page-1 layer first, so red, now last, is drawn on top.
            layers.Move(1, 0);

            Assert.Equal(new[] { 1, 0 }, layers.Select(l => l.PageIndex));
            using var result = CompositeRenderer.Render(layers);
            Assert.Equal(Color.Red.ToArgb(), result.GetPixel(1, 1).ToArgb());
        }

        [Fact]
        public void MoveOutOfRangeChangesNothing()
        {
            var layers = new LayerCollection { Solid(0, Color.Red), Solid(1, Color.Blue) };
            // With two layers, index 2 and index -1 are out of range, and both calls are expected
            // to do nothing.
            layers.Move(0, 2);
            layers.Move(-1, 0);

            Assert.Equal(new[] { 0, 1 }, layers.Select(l => l.PageIndex));
        }
    }
}
