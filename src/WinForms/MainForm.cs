/*
 * Main window. It opens a PDF, renders each page at 300 dpi into a layer with a thumbnail in the
 * right-hand list, and previews the composite of the checked layers with Ctrl+wheel zoom.
 * Checkboxes set visibility, the vertical track bar sets the selected layer's opacity, and
 * drag-and-drop reorders layers, which changes drawing order. _layers and _list.Items must stay
 * index-aligned, because each handler maps a list index straight to a layer. Each change ends in
 * RefreshComposite, which renders on a pool thread and applies only the newest result.
 */
using OverlayPdfViewer.Core;
using System.ComponentModel;
using System.IO;

namespace OverlayPdfViewer.WinForms
{
    public class MainForm : Form
    {
        private readonly PdfDocumentManager _pdfMgr = new();
        private readonly LayerCollection _layers = new();
        /// <summary>
        /// Images are added in page order, so an image's index in this list equals its page index.
        /// Each ListViewItem uses that page index as its ImageIndex.
        /// </summary>
        private readonly ImageList _thumbs = new()
        {
            ImageSize = new Size(160, 160),
            ColorDepth = ColorDepth.Depth32Bit
        };

        private readonly Button _btnOpen = new()
        {
            Text = "PDF 読み込み",
            Height = 40,
            Dock = DockStyle.Top
        };

        private readonly Panel _previewPanel = new()
        {
            Dock = DockStyle.Fill,
            AutoScroll = true
        };

        private readonly PictureBox _preview = new()
        {
            SizeMode = PictureBoxSizeMode.Zoom,
            Location = new Point(0, 0)
        };

        private readonly ListView _list = new()
        {
            Dock = DockStyle.Right,
            Width = 300,
            CheckBoxes = true,
            LabelWrap = true
        };
        private readonly TrackBar _opacityBar = new()
        {
            Orientation = Orientation.Vertical,
            Minimum = 0,
            Maximum = 100,
            TickFrequency = 10,
            Dock = DockStyle.Right
        };

        /// <summary>
        /// Set while a load adds items, so that ItemChecked does not refresh the composite once per
        /// page.
        /// </summary>
        private bool _initializing = false;
        private float _zoomFactor = 1.0f;
        /// <summary>
        /// The composite currently shown. ApplyZoom can resize the preview from it without
        /// rendering again, and it is disposed when replaced.
        /// </summary>
        private Bitmap? _compositeImageRendered;
        /// <summary>
        /// Tags each RefreshComposite call. Only the call that still holds the latest value applies
        /// its result.
        /// </summary>
        private int _latestRefresh;

        private MenuStrip menuStrip;
        private ToolStripMenuItem helpMenuItem;
        private ToolStripMenuItem aboutMenuItem;


        public MainForm()
        {
            string iconPath = Path.Combine(Application.StartupPath, "AppIcon.ico");
            if (File.Exists(iconPath))
            {
                this.Icon = new Icon(iconPath);
            }

            _list.LargeImageList = _thumbs;
            _list.View = View.LargeIcon;
            _list.AllowDrop = true;
            _list.InsertionMark.Color = Color.Red;

            _btnOpen.Click += (_, _) => LoadPdf();

            _list.ItemChecked += _list_ItemChecked;
            _list.ItemDrag += (_, e) =>
            {
                // The item itself is the drag payload, and List_DragDrop reads it back by type.
                _list.DoDragDrop(e.Item!, DragDropEffects.Move);
            };
            _list.DragEnter += (_, e) =>
            {
                e.Effect = DragDropEffects.Move;
            };
            _list.DragOver += List_DragOver;
            // Hiding the mark sets Index to -1, which List_DragDrop treats as having no drop
            // target.
            _list.DragLeave += (_, _) => _list.InsertionMark.Index = -1;
            _list.DragDrop += List_DragDrop;
            _list.SelectedIndexChanged += (_, _) => UpdateOpacityBar();
            _opacityBar.Scroll += (_, _) =>
            {
                if (_list.SelectedIndices.Count == 0) return;
                // Track bar values 0..100 map to opacity 0..1, so 75 gives 0.75. Only the first
                // selected item is changed.
                _layers[_list.SelectedIndices[0]].Opacity = _opacityBar.Value / 100f;
                RefreshComposite();
            };
            _preview.MouseWheel += Preview_MouseWheel;
            // Mono sends the wheel to the focused control, so the preview takes focus under the pointer.
            _preview.MouseEnter += (_, _) => _preview.Focus();
            // The picture box sits in an auto-scrolling panel, so a zoomed image larger than the
            // panel can be scrolled.
            _previewPanel.Controls.Add(_preview);

            var rightPanel = new Panel { Dock = DockStyle.Fill };
            rightPanel.Controls.Add(_previewPanel);
            rightPanel.Controls.Add(_btnOpen);
            Controls.Add(_opacityBar);
            Controls.Add(_list);
            Controls.Add(rightPanel);

            menuStrip = new MenuStrip();
            helpMenuItem = new ToolStripMenuItem();
            aboutMenuItem = new ToolStripMenuItem();

            menuStrip.Items.AddRange(new ToolStripItem[] { helpMenuItem });
            menuStrip.Location = new Point(0, 0);
            menuStrip.Name = "menuStrip";
            menuStrip.Size = new Size(800, 24);
            menuStrip.TabIndex = 0;
            menuStrip.Text = "menuStrip";

            helpMenuItem.DropDownItems.AddRange(new ToolStripItem[] { aboutMenuItem });
            helpMenuItem.Name = "helpMenuItem";
            helpMenuItem.Size = new Size(65, 20);
            helpMenuItem.Text = "ヘルプ(&H)";

            aboutMenuItem.Name = "aboutMenuItem";
            aboutMenuItem.Size = new Size(180, 22);
            aboutMenuItem.Text = "バージョン情報(&A)";
            aboutMenuItem.Click += aboutMenuItem_Click;

            MainMenuStrip = menuStrip;
            Controls.Add(menuStrip);
            this.Text = "OverlayPdfViewer";
            ClientSize = new Size(800, 600);
        }

        private void aboutMenuItem_Click(object? sender, EventArgs e)
        {
            using (var dlg = new AboutDialog())
                dlg.ShowDialog(this);
        }


        private void LoadPdf()
        {
            using OpenFileDialog dlg = new() { Filter = "PDF|*.pdf" };
            if (dlg.ShowDialog() != DialogResult.OK) return;
            // The button stays disabled until the final BeginInvoke runs, or until a failed load is
            // reported, so a second load cannot overlap this one.
            _btnOpen.Enabled = false;
            // The layers own their page bitmaps, so the previous PDF's pages are released here.
            foreach (var layer in _layers)
                layer.Bitmap.Dispose();
            // Clearing the layers, items and thumbnails together restarts all three at index 0,
            // which keeps them aligned.
            _layers.Clear();
            _list.Items.Clear();
            _thumbs.Images.Clear();
            _preview.Image = null;

            _initializing = true;
            // Every item is added between this BeginUpdate and the EndUpdate call. That call comes
            // in the final post, or in the failure continuation if the load fails.
            _list.BeginUpdate();

            Task.Run(() =>
            {
                // Loading, bookmark reading and rendering run on a pool thread. All UI changes are
                // posted back with BeginInvoke.
                _pdfMgr.Load(dlg.FileName);
                var bookmarksByLevel = _pdfMgr.GetBookmarksByLevel();

                // For each bookmarked page, this collects the set of levels its titles use.
                // Intersecting the sets finds levels that every bookmarked page has: {0,1} and {1}
                // give {1}, so labels use level-1 titles.
                var levelSets = bookmarksByLevel.Values
                    .Select(bms => bms.Select(b => b.level).ToHashSet())
                    .ToList();

                var commonLevels = levelSets.Count == 0
                    ? new HashSet<int>()
                    : levelSets.Aggregate((set1, set2) =>
                    {
                        set1.IntersectWith(set2);
                        return set1;
                    });

                // The shallowest shared level is chosen. If no level is shared, each page falls
                // back to its own shallowest title.
                int? chosenCommonLevel = commonLevels.Any() ? commonLevels.Min() : null;

                for (int i = 0; i < _pdfMgr.PageCount; i++)
                {
                    int pageIndex = i;

                    var bmp = _pdfMgr.RenderPageAtOriginalSize(pageIndex);
                    // The thumbnail is a separate 160x160 bitmap, scaled from the page without
                    // keeping the aspect ratio.
                    var thumb = new Bitmap(bmp, _thumbs.ImageSize);
                    // Only the first page starts visible, which matches its checked item.
                    var layer = new PageLayer(pageIndex, bmp) { Opacity = 0.5f, Visible = pageIndex == 0 };

                    string bookmark = "";
                    if (bookmarksByLevel.TryGetValue(pageIndex, out var bms))
                    {
                        if (chosenCommonLevel is int lv)
                        {
                            bookmark = bms
                                .Where(b => b.level == lv)
                                .Select(b => b.text)
                                .FirstOrDefault() ?? "";
                        }
                        else
                        {
                            // bms is never empty here, so the tuple returned is a real entry with
                            // a title.
                            bookmark = bms.OrderBy(b => b.level).FirstOrDefault().text;
                        }
                    }

                    var itemText = string.IsNullOrEmpty(bookmark) ? $"Page {pageIndex + 1}" : $"Page {pageIndex + 1}\n{bookmark}";

                    // Posts run in the order they were queued. Layers, thumbnails and items are
                    // therefore appended in page order and stay aligned.
                    BeginInvoke(() =>
                    {
                        _layers.Add(layer);
                        _thumbs.Images.Add(pageIndex.ToString(), thumb);

                        var item = new ListViewItem(itemText, pageIndex)
                        {
                            Checked = (pageIndex == 0)
                        };

                        _list.Items.Add(item);
                        if (pageIndex == 0)
                        {
                            // Shows the first page's starting opacity of 0.5 on the bar.
                            _opacityBar.Value = 50;
                        }

                    });
                }

                // This post is queued after every page's post, so it runs only once all items
                // exist.
                BeginInvoke(() =>
                {
                    _list.EndUpdate();
                    _initializing = false;
                    _btnOpen.Enabled = true;
                    RefreshComposite();
                });
            }).ContinueWith(t =>
            {
                // The continuation runs on the UI thread through the captured synchronization
                // context, so touching controls is allowed here.
                if (t.Exception is null) return;
                // A PDF that fails to load or render skips the final post above, so the list,
                // the flag and the button are restored here and the error is shown.
                _list.EndUpdate();
                _initializing = false;
                _btnOpen.Enabled = true;
                // The task's error arrives wrapped in an AggregateException, and its
                // InnerException holds the first underlying error.
                MessageBox.Show(this, $"PDF を読み込めませんでした。\n{t.Exception.InnerException!.Message}", "PDF 読み込み",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }, TaskScheduler.FromCurrentSynchronizationContext());

        }

        private void _list_ItemChecked(object? sender, ItemCheckedEventArgs e)
        {
            if (_initializing) return;

            // The item's list position equals its layer's index in _layers.
            _layers[e.Item.Index].Visible = e.Item.Checked;
            RefreshComposite();
        }

        private void UpdateOpacityBar()
        {
            if (_list.SelectedIndices.Count == 0) return;

            // Truncation can lower the shown value: opacity 0.557 appears as 55.
            _opacityBar.Value = (int)(_layers[_list.SelectedIndices[0]].Opacity * 100);
        }

        private void Preview_MouseWheel(object? sender, MouseEventArgs e)
        {
            // Ctrl+ホイールのみ反応
            if ((ModifierKeys & Keys.Control) != Keys.Control) return;

            // Each wheel event changes the zoom by 0.1 based only on the sign of Delta, and the
            // clamp keeps it within 0.1..5.
            _zoomFactor += e.Delta > 0 ? 0.1f : -0.1f;
            _zoomFactor = Math.Min(Math.Max(_zoomFactor, 0.1f), 5.0f); // 0.1倍～5倍

            ApplyZoom();
        }

        private void ApplyZoom()
        {
            if (_compositeImageRendered is null) return;

            // The box is resized to the scaled size, and Zoom mode fits the image inside it. A
            // 2480x3508 composite at zoom 0.5 becomes 1240x1754.
            int newWidth = (int)(_compositeImageRendered.Width * _zoomFactor);
            int newHeight = (int)(_compositeImageRendered.Height * _zoomFactor);

            _preview.Size = new Size(newWidth, newHeight);
            _preview.Image = _compositeImageRendered;
        }

        private async Task RefreshComposite()
        {
            // The counter is incremented on the UI thread before any await, so each later call
            // gets a larger number.
            int refresh = ++_latestRefresh;
            // Visible layers are cloned together with their opacity, in _layers order, which keeps
            // the drawing order.
            var layersCopy = _layers
                .Where(l => l.Visible)
                .Select(l => new PageLayer(l.PageIndex, (Bitmap)l.Bitmap.Clone())
                {
                    Opacity = l.Opacity,
                    Visible = l.Visible
                })
                .ToList();

            Bitmap? composite = null;
            try
            {
                // Callers do not await this method. It was started on the UI thread, so the code
                // after this await resumes there.
                composite = await Task.Run(() =>
                {
                    return CompositeRenderer.Render(layersCopy);
                });
            }
            catch (ArgumentException)
            {
                // Nothing is visible: composite stays null.
            }
            finally
            {
                // The clones serve this render only.
                foreach (var layer in layersCopy)
                    layer.Bitmap.Dispose();
            }

            // Renders can overlap, so a result that a later refresh has overtaken is dropped.
            if (refresh != _latestRefresh)
            {
                composite?.Dispose();
                return;
            }

            // The previous composite is disposed only after the new one exists, or once nothing is
            // visible and the preview shows no image.
            _compositeImageRendered?.Dispose();
            _compositeImageRendered = composite;
            _preview.Image = composite;
            // With composite null, ApplyZoom returns early and the preview keeps its previous
            // size.
            ApplyZoom();
        }

        private void List_DragOver(object? sender, DragEventArgs e)
        {
            // e.X and e.Y are screen coordinates, so they are converted before hit-testing the
            // list.
            Point p = _list.PointToClient(new Point(e.X, e.Y));
            int nearestIndex = _list.InsertionMark.NearestIndex(p);

            if (nearestIndex > -1)
            {
                Rectangle bounds = _list.GetItemRect(nearestIndex);
                // When the pointer is in the lower half of the nearest item, the mark is drawn
                // after that item.
                _list.InsertionMark.AppearsAfterItem = p.Y > bounds.Top + bounds.Height / 2;
            }

            _list.InsertionMark.Index = nearestIndex;
            e.Effect = DragDropEffects.Move;
        }

        private void List_DragDrop(object? sender, DragEventArgs e)
        {
            int targetIndex = _list.InsertionMark.Index;

            if (targetIndex == -1)
                return;

            if (_list.InsertionMark.AppearsAfterItem)
                targetIndex++;

            if (e.Data!.GetData(typeof(ListViewItem)) is not ListViewItem draggedItem)
                return;

            int oldIndex = draggedItem.Index;

            // Removing the item first shifts later positions down by one. Dropping item 1 after
            // item 3 gives target 4, which becomes 3, so Move(1, 3) places it fourth.
            if (targetIndex > oldIndex)
                targetIndex--;

            // モデル操作
            _layers.Move(oldIndex, targetIndex);

            // UI 全再生成（確実な方法）
            _list.BeginUpdate();
            // Items are rebuilt from _layers so list indices match the new layer order again.
            // Thumbnails and labels (with their bookmarks) still map by the original page index.
            var labels = _list.Items.Cast<ListViewItem>().ToDictionary(i => i.ImageIndex, i => i.Text);
            _list.Items.Clear();

            foreach (var layer in _layers)
            {
                string itemText = labels[layer.PageIndex];
                // Checkboxes are rebuilt from layer visibility, so checked states follow their
                // layers to the new positions.
                _list.Items.Add(new ListViewItem(itemText, layer.PageIndex) { Checked = layer.Visible });
            }

            _list.EndUpdate();

            RefreshComposite();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // Runs after the base closing handling and releases the open PDF document.
            _pdfMgr.Dispose();
        }

    }
}
