/*
 * Turns screenshots into a published sale listing. Each capture is saved as a PNG in the draft's
 * image folder, shown as a thumbnail, and uploaded in the background; the first image is also sent
 * for automatic description to prefill the title and up to three highlight tags. After the form is
 * shown, the zone list, role list and contact details load on worker threads and are handed back
 * to the UI with BeginInvoke, and a zone choice fills the role ID from the loaded roles. Most
 * edits restart a two-second timer that writes the whole form into a QuotationDraft under
 * _draftId, so autosave, the draft button, closing and resuming all share one record. Publishing
 * validates the fields, uploads images that still lack a URL, audits the cover and title, posts
 * the listing and deletes the draft, while _loadingDraft, _autoFilling and _suppressZoneAuto keep
 * handlers from reacting to the form's own programmatic changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MhxyShout
{
    /// <summary>
    /// 快速出货表单。流程：截图 → 自动上传 → 识别回填 → 确认发布。
    /// </summary>
    internal sealed class QuickSellForm : MhxyTools.GoldForm
    {
        /// <summary>
        /// Cap on stored screenshots: AddScreenshot and CaptureMore refuse more, and RebuildThumbs
        /// drops the "＋" tile once the cap is reached.
        /// </summary>
        private const int MaxImages = 10;
        /// <summary>
        /// The "＋" tile's font, shared by every thumbnail rebuild and never disposed.
        /// </summary>
        private static readonly Font PlusFont = new Font("微软雅黑", 12F, FontStyle.Bold);
        /// <summary>
        /// Session token for the upload, zone, role, profile and publish calls; a null argument is
        /// stored as an empty string.
        /// </summary>
        private readonly string _token;
        private readonly UserProfile _profile;
        /// <summary>
        /// Optional callback, invoked once after a successful publish and before the form closes.
        /// </summary>
        private readonly Action _onPublished;
        /// <summary>
        /// Keys both the saved draft record and the folder its screenshots are written to;
        /// CheckDraft swaps it for a resumed draft's id so later saves overwrite that record.
        /// </summary>
        private string _draftId;
        /// <summary>
        /// Local PNG paths in display order; _cover indexes into this list, and it supplies the
        /// keys looked up in _urls.
        /// </summary>
        private readonly List<string> _images = new List<string>();
        /// <summary>
        /// Local path to uploaded URL, holding entries only for uploads that returned a non-empty
        /// URL.
        /// </summary>
        private readonly Dictionary<string, string> _urls = new Dictionary<string, string>();
        /// <summary>
        /// Candidate highlight tags in display order; _selectedTags is the switched-on subset, and
        /// saving and publishing walk this list so selected tags keep this order.
        /// </summary>
        private readonly List<string> _tags = new List<string>();
        private readonly HashSet<string> _selectedTags = new HashSet<string>();
        /// <summary>
        /// Index 0 is the self-priced button (mode 2) and index 1 the buyer-priced button (mode 1);
        /// StylePriceModeButtons depends on this order.
        /// </summary>
        private readonly List<TabButton> _priceModeButtons = new List<TabButton>();
        /// <summary>
        /// Zone and role pairs from the account list; AutoFillAccount takes the first pair whose
        /// zone matches.
        /// </summary>
        private readonly List<RoleInfo> _roles = new List<RoleInfo>();
        /// <summary>
        /// Autosave debounce timer. It is still null while the constructor's build methods run, and
        /// ScheduleSave checks for that.
        /// </summary>
        private readonly Timer _saveTimer;

        private PreviewBox _preview;
        private FlowLayoutPanel _thumbs;
        private FlowLayoutPanel _tagFlow;
        private ComboBox _zone;
        private TextBox _account;
        private TextBox _price;
        private ComboBox _unit;
        private Label _priceLabel;
        private Label _priceModeLabel;
        private Label _descLabel;
        private Label _tagsLabel;
        private TextBox _title;
        private Label _status;
        private Button _publishButton;
        /// <summary>
        /// Index into _images of the cover image; it is 0 when there are no images.
        /// </summary>
        private int _cover;
        /// <summary>
        /// Next number handed to DraftStore.ImagePath. It only grows, and AddScreenshot skips
        /// numbers whose path already exists.
        /// </summary>
        private int _imageSeq;
        /// <summary>
        /// Listing type sent as "type"; the form only ever sets 2, and LoadDraft resets it to 2.
        /// </summary>
        private int _type = 2;
        /// <summary>
        /// 2 means the seller sets the price, 1 means the buyer names it; SelectPriceMode and
        /// LoadDraft turn any other value into 2.
        /// </summary>
        private int _priceMode = 2;
        /// <summary>
        /// True while Publish runs; it blocks a second publish and new captures through
        /// CaptureMore.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Once set, SaveDraftNow writes nothing and closing deletes the draft instead of saving
        /// it.
        /// </summary>
        private bool _published;
        /// <summary>
        /// Set during LoadDraft so field setters neither schedule saves, mark the title as
        /// user-edited, nor auto-fill the account.
        /// </summary>
        private bool _loadingDraft;
        /// <summary>
        /// Set while recognized text is written into the title, so that change is not counted as a
        /// user edit.
        /// </summary>
        private bool _autoFilling;
        /// <summary>
        /// Becomes true at the first user edit of the title; after that recognition no longer
        /// overwrites it.
        /// </summary>
        private bool _titleTouched;
        /// <summary>
        /// Stops the zone handlers from auto-filling the account while code changes the zone text
        /// or items.
        /// </summary>
        private bool _suppressZoneAuto;
        /// <summary>
        /// AutoFillAccount does nothing until LoadRolesAsync has stored the role list.
        /// </summary>
        private bool _rolesLoaded;
        /// <summary>
        /// Contact details from the profile request; they stay empty until it returns, and
        /// ValidateForm needs them.
        /// </summary>
        private string _accountWechat = "";
        private string _accountPhone = "";

        /// <summary>
        /// The controls are built before the timer exists, so TextChanged events raised during
        /// building find _saveTimer null and schedule nothing. LoadDraft runs before AddScreenshot
        /// because LoadDraft clears _images, so the first shot is appended to the resumed images
        /// rather than wiped.
        /// </summary>
        public QuickSellForm(string token, UserProfile profile, Image firstShot, QuotationDraft resume, Action onPublished)
        {
            _token = token ?? "";
            _profile = profile ?? new UserProfile();
            _onPublished = onPublished;
            // A resumed draft keeps its id so autosaves overwrite the same record; otherwise a
            // fresh id is created.
            _draftId = resume != null && !string.IsNullOrEmpty(resume.Id) ? resume.Id : DraftStore.NewId();

            Text = "快速出货";
            ClientSize = new Size(760, 600);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            KeyPreview = true;

            MhxyTools.GoldHeader.Build(this, Theme.LoadEmbeddedImage("MhxyShout.logo.png"), _profile.DisplayName, _profile.IdText, 152);

            Label title = Theme.MakeLabel("快速出货", Theme.FontTitle, Theme.Orange);
            title.Location = new Point(24, 54);
            Controls.Add(title);

            Label steps = Theme.MakeLabel("1 截图完成   ›   2 自动识别   ›   3 确认发布", Theme.FontSmall, Theme.SubText);
            steps.AutoSize = false;
            steps.TextAlign = ContentAlignment.MiddleRight;
            steps.SetBounds(330, 58, 406, 20);
            Controls.Add(steps);

            BuildLeftColumn();
            BuildRightColumn();
            BuildFooter();

            _saveTimer = new Timer();
            _saveTimer.Interval = 2000;
            // The tick stops the timer first, so one burst of edits produces exactly one save
            // until ScheduleSave starts it again.
            _saveTimer.Tick += delegate
            {
                _saveTimer.Stop();
                SaveDraftNow(false);
            };

            if (resume != null)
            {
                LoadDraft(resume);
            }
            if (firstShot != null)
            {
                AddScreenshot(firstShot);
            }

            // The data loads start once the form is shown, when the window handle needed by their
            // BeginInvoke calls exists.
            Shown += delegate
            {
                LoadZonesAsync();
                LoadRolesAsync();
                LoadProfileAsync();
                // Only a form opened empty offers to resume the latest draft; BeginInvoke defers
                // the prompt until the Shown handler has returned.
                if (resume == null && firstShot == null && _images.Count == 0)
                {
                    BeginInvoke(new Action(CheckDraft));
                }
            };

            // The timer is stopped first so a pending tick cannot save after OnClosingSave has
            // written or deleted the draft.
            FormClosing += delegate
            {
                if (_saveTimer != null)
                {
                    _saveTimer.Stop();
                }
                OnClosingSave();
            };
        }

        // ---- 界面构建 ------------------------------------------------------

        private void BuildLeftColumn()
        {
            // Large cover preview, with the thumbnail strip and the capture and cover buttons
            // below it.
            _preview = new PreviewBox();
            _preview.SetBounds(24, 90, 266, 180);
            Controls.Add(_preview);

            _thumbs = new FlowLayoutPanel();
            _thumbs.SetBounds(24, 278, 266, 46);
            _thumbs.AutoScroll = true;
            _thumbs.WrapContents = false;
            _thumbs.BackColor = Color.Transparent;
            Controls.Add(_thumbs);

            Button more = Theme.MakeButton("继续截图", Theme.Card, Theme.Text);
            more.SetBounds(24, 330, 128, 32);
            more.Click += delegate { CaptureMore(); };
            Controls.Add(more);

            Button nextCover = Theme.MakeButton("更换封面", Theme.Card, Theme.Text);
            nextCover.SetBounds(162, 330, 128, 32);
            nextCover.Click += delegate { SetNextCover(); };
            Controls.Add(nextCover);

            // With no images yet, RebuildThumbs shows only the "＋" tile and UpdatePreview shows
            // the waiting text.
            RebuildThumbs();
            UpdatePreview();
        }

        /// <summary>
        /// Builds the zone, role ID, price mode, price, description, tag and status rows;
        /// ApplyPriceModeLayout later moves the rows below the price.
        /// </summary>
        private void BuildRightColumn()
        {
            Label zoneLabel = Theme.MakeLabel("所在大区", Theme.FontSmall, Theme.SubText);
            zoneLabel.Location = new Point(306, 90);
            Controls.Add(zoneLabel);
            _zone = MakeCombo(306, 110, 430, false);
            _zone.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            _zone.AutoCompleteSource = AutoCompleteSource.ListItems;
            _zone.DropDownHeight = 260;
            // Roles are not loaded yet at this point, so this assignment does not trigger an
            // account fill.
            _zone.Text = AppConfig.LastZone;   // 上次使用的大区
            // Typing calls AutoFillAccount(false), which fills on a match but never clears.
            // Picking from the list passes true, which also clears the account when no role
            // matches.
            _zone.TextChanged += delegate
            {
                ScheduleSave();
                if (!_suppressZoneAuto)
                {
                    AutoFillAccount(false);
                }
            };
            _zone.SelectedIndexChanged += delegate
            {
                if (!_suppressZoneAuto)
                {
                    AutoFillAccount(true);
                }
            };
            Controls.Add(_zone);

            Label accountLabel = Theme.MakeLabel("角色 ID", Theme.FontSmall, Theme.SubText);
            accountLabel.Location = new Point(306, 148);
            Controls.Add(accountLabel);
            _account = MakeText(306, 168, 196);
            Controls.Add(_account);

            _priceModeLabel = Theme.MakeLabel("价格模式", Theme.FontSmall, Theme.SubText);
            _priceModeLabel.Location = new Point(516, 148);
            Controls.Add(_priceModeLabel);
            // The buttons are added self-priced first and buyer-priced second, matching the
            // index-to-mode mapping in StylePriceModeButtons.
            TabButton selfPrice = new TabButton();
            selfPrice.Text = "我来定价";
            selfPrice.SetBounds(516, 168, 96, 28);
            selfPrice.Click += delegate { SelectPriceMode(2); };
            Controls.Add(selfPrice);
            _priceModeButtons.Add(selfPrice);
            TabButton buyerPrice = new TabButton();
            buyerPrice.Text = "买家带价";
            buyerPrice.SetBounds(620, 168, 116, 28);
            buyerPrice.Click += delegate { SelectPriceMode(1); };
            Controls.Add(buyerPrice);
            _priceModeButtons.Add(buyerPrice);

            _priceLabel = Theme.MakeLabel("价格", Theme.FontSmall, Theme.SubText);
            _priceLabel.Location = new Point(306, 206);
            Controls.Add(_priceLabel);
            _price = MakeText(306, 226, 300);
            _price.TextChanged += delegate { ScheduleSave(); };
            Controls.Add(_price);
            // Index 0 is 人民币 and index 1 is 梦幻币; saving and publishing map them to priceUnit 1 and
            // 0.
            _unit = MakeCombo(612, 226, 124, true);
            _unit.Items.Add("人民币");
            _unit.Items.Add("梦幻币");
            _unit.SelectedIndex = 0;
            Controls.Add(_unit);

            _descLabel = Theme.MakeLabel("报价描述", Theme.FontSmall, Theme.SubText);
            _descLabel.Location = new Point(306, 264);
            Controls.Add(_descLabel);
            _title = MakeText(306, 284, 430);
            // MaxLength only limits typing, so recognized text and the published name are also cut
            // with Truncate(…, 30).
            _title.MaxLength = 30;
            _title.TextChanged += delegate
            {
                // Only real user input marks the title as touched; draft loading and recognition
                // fill are excluded by their flags.
                if (!_loadingDraft && !_autoFilling)
                {
                    _titleTouched = true;
                }
                ScheduleSave();
            };
            Controls.Add(_title);

            _tagsLabel = Theme.MakeLabel("亮点标签（点击选择或取消）", Theme.FontSmall, Theme.SubText);
            _tagsLabel.Location = new Point(306, 322);
            Controls.Add(_tagsLabel);
            _tagFlow = new FlowLayoutPanel();
            _tagFlow.SetBounds(306, 342, 430, 50);
            _tagFlow.WrapContents = true;
            _tagFlow.AutoScroll = false;
            _tagFlow.BackColor = Color.Transparent;
            Controls.Add(_tagFlow);

            _status = Theme.MakeLabel("截图后会自动上传并识别，确认信息后即可发布", Theme.FontSmall, Theme.SubText);
            _status.AutoSize = false;
            _status.SetBounds(306, 402, 430, 22);
            Controls.Add(_status);

            StylePriceModeButtons();
            ApplyPriceModeLayout();
        }

        /// <summary>
        /// Any mode other than 1 is treated as 2 before the buttons, layout and save are updated.
        /// </summary>
        private void SelectPriceMode(int mode)
        {
            _priceMode = mode == 1 ? 1 : 2;
            StylePriceModeButtons();
            ApplyPriceModeLayout();
            ScheduleSave();
        }

        /// <summary>
        /// Button i is active when its mode (index 0 means 2, otherwise 1) equals _priceMode. For
        /// example, _priceMode 1 leaves button 0 inactive and button 1 active.
        /// </summary>
        private void StylePriceModeButtons()
        {
            for (int i = 0; i < _priceModeButtons.Count; i++)
            {
                _priceModeButtons[i].Active = (i == 0 ? 2 : 1) == _priceMode;
            }
        }

        /// <summary>
        /// Buyer mode hides the price row and moves the block below into its place. Top is 206
        /// instead of 264, so the title sits at 226, the old price row y, and the status at 344
        /// instead of 402.
        /// </summary>
        private void ApplyPriceModeLayout()
        {
            bool buyer = _priceMode == 1;
            StylePriceModeButtons();
            _priceLabel.Visible = !buyer;
            _price.Visible = !buyer;
            _unit.Visible = !buyer;
            int top = buyer ? 206 : 264;
            _descLabel.Location = new Point(306, top);
            _title.Location = new Point(306, top + 20);
            _tagsLabel.Location = new Point(306, top + 58);
            _tagFlow.Location = new Point(306, top + 78);
            _status.Location = new Point(306, top + 138);
        }

        /// <summary>
        /// The divider plus the draft and publish buttons along the bottom.
        /// </summary>
        private void BuildFooter()
        {
            Panel divider = new Panel();
            divider.BackColor = Theme.Border;
            divider.SetBounds(24, 522, 712, 1);
            Controls.Add(divider);

            Button draft = Theme.MakeButton("存草稿", Theme.Gray, Theme.Text);
            draft.SetBounds(524, 538, 88, 38);
            // SaveDraftNow(true) also records zone and account as last used. Close then raises
            // FormClosing, which saves once more through OnClosingSave.
            draft.Click += delegate
            {
                SaveDraftNow(true);
                Close();
            };
            Controls.Add(draft);

            _publishButton = Theme.MakeButton("立即上架", Theme.Orange, Color.FromArgb(33, 26, 9));
            _publishButton.SetBounds(624, 538, 112, 38);
            _publishButton.Click += delegate { Publish(); };
            Controls.Add(_publishButton);
        }

        /// <summary>
        /// Every text box made here schedules an autosave on each change.
        /// </summary>
        private TextBox MakeText(int x, int y, int width)
        {
            TextBox box = new TextBox();
            box.BorderStyle = BorderStyle.FixedSingle;
            box.BackColor = Theme.Input;
            box.ForeColor = Theme.Text;
            box.Font = Theme.FontBase;
            box.SetBounds(x, y, width, 28);
            box.TextChanged += delegate { ScheduleSave(); };
            return box;
        }

        /// <summary>
        /// DropDownList allows only listed choices; DropDown lets the zone be typed as free text.
        /// No save handler is attached here.
        /// </summary>
        private ComboBox MakeCombo(int x, int y, int width, bool dropDownList)
        {
            ComboBox combo = new ComboBox();
            combo.FlatStyle = FlatStyle.Flat;
            combo.BackColor = Theme.Input;
            combo.ForeColor = Theme.Text;
            combo.Font = Theme.FontBase;
            combo.DropDownStyle = dropDownList ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown;
            combo.SetBounds(x, y, width, 28);
            return combo;
        }

        // ---- 截图 ----------------------------------------------------------

        /// <summary>接住一张新截图：保存、加入缩略图、后台上传 + 识别。</summary>
        public void AddScreenshot(Image image)
        {
            if (image == null)
            {
                return;
            }
            // The form owns the passed image, so a rejected image is disposed here before the
            // notice is shown.
            if (_images.Count >= MaxImages)
            {
                image.Dispose();
                MessageBox.Show("最多只能添加 " + MaxImages + " 张截图。", "快速出货", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                string dir = DraftStore.ImageDir(_draftId);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                string path;
                // Advances _imageSeq until DraftStore.ImagePath returns a path with no file, so
                // images of a resumed draft are not overwritten. If the paths for 0 and 1 exist
                // and _imageSeq is 0, the image is saved under 2 and _imageSeq ends at 3.
                do
                {
                    path = DraftStore.ImagePath(_draftId, _imageSeq);
                    _imageSeq++;
                }
                while (File.Exists(path));
                image.Save(path, ImageFormat.Png);
                // The form takes ownership of the passed image. It is disposed after saving here,
                // when saving fails, and also when the limit is reached.
                image.Dispose();
                _images.Add(path);
                // The first image in the list becomes the cover, including after all earlier
                // images were deleted.
                if (_images.Count == 1)
                {
                    _cover = 0;
                }
                RebuildThumbs();
                UpdatePreview();
                ScheduleSave();
                // Runs without blocking; passing true only when this is the sole image limits
                // recognition to the first screenshot.
                PrepareImageAsync(path, _images.Count == 1);
            }
            catch (Exception ex)
            {
                image.Dispose();
                MhxyTools.Diagnostics.Write("保存截图失败：" + ex.Message);
                SetStatus("截图保存失败：" + ex.Message, Theme.Red);
            }
        }

        /// <summary>
        /// The awaits resume on the UI thread, so field and control writes after them stay on that
        /// thread. The IsDisposed checks stop work if the form closed during a network call.
        /// </summary>
        private async void PrepareImageAsync(string path, bool first)
        {
            SetStatus("正在上传截图...", Theme.SubText);
            ApiResult up = await Task.Run(delegate { return ApiClient.UploadImage(_token, path); });
            if (IsDisposed)
            {
                return;
            }
            // The URL is read from the response root, not from Data.
            string url = up.Root == null ? "" : JsonUtil.GetString(up.Root, "url");
            if (!up.Ok || string.IsNullOrEmpty(url))
            {
                SetStatus("截图上传失败：" + up.Msg, Theme.Red);
                return;
            }
            // Later lookups go through the paths in _images, so an entry for an image deleted
            // during this upload is never published.
            _urls[path] = url;
            SetStatus("截图已上传", Theme.Green);

            // Later screenshots are only uploaded; recognition runs for the first one alone.
            if (!first)
            {
                return;
            }
            ApiResult ai = await Task.Run(delegate { return ApiClient.AiDesc(url); });
            if (IsDisposed)
            {
                return;
            }
            if (!ai.Ok || ai.Data == null)
            {
                SetStatus("识别失败，可手动填写报价描述和亮点", Theme.SubText);
                return;
            }
            AiDescResult result = AiDescResult.Parse(ai.Data);
            // Guards the title write below so it does not set _titleTouched; the finally block
            // clears it even if parsing the tags throws.
            _autoFilling = true;
            try
            {
                if (!_titleTouched && !string.IsNullOrEmpty(result.Desc))
                {
                    _title.Text = Truncate(result.Desc, 30);
                }
                // Recognition replaces all tags. Each is trimmed and kept only if 1 to 10
                // characters long and not yet present, stopping at three, all selected. For
                // example, " A ", "", "A", "B", "C", "D" gives A, B, C.
                _tags.Clear();
                _selectedTags.Clear();
                foreach (string tag in result.Tags)
                {
                    string clean = tag == null ? "" : tag.Trim();
                    if (clean.Length == 0 || clean.Length > 10 || _tags.Contains(clean))
                    {
                        continue;
                    }
                    _tags.Add(clean);
                    _selectedTags.Add(clean);   // 默认全部选中，点击取消
                    if (_tags.Count >= 3)
                    {
                        break;
                    }
                }
                RebuildTags();
            }
            finally
            {
                _autoFilling = false;
            }
            SetStatus("识别完成，请核对信息后发布", Theme.Green);
        }

        /// <summary>
        /// Rebuilds the strip from _images on every change. Disposing a child removes it from
        /// Controls, so the while loop ends, and each ThumbControl disposes its own bitmap.
        /// </summary>
        private void RebuildThumbs()
        {
            _thumbs.SuspendLayout();
            while (_thumbs.Controls.Count > 0)
            {
                _thumbs.Controls[0].Dispose();
            }
            _thumbs.Controls.Clear();
            for (int i = 0; i < _images.Count; i++)
            {
                ThumbControl thumb = new ThumbControl();
                thumb.Index = i;
                thumb.IsCover = i == _cover;
                thumb.Size = new Size(40, 40);
                thumb.Margin = new Padding(2);
                try
                {
                    // The decoded image is copied into a new Bitmap so the stream and file can
                    // close, which lets DeleteImage remove the file later. An unreadable file
                    // leaves the thumb blank.
                    using (FileStream stream = new FileStream(_images[i], FileMode.Open, FileAccess.Read))
                    using (Image source = Image.FromStream(stream))
                    {
                        thumb.Picture = new Bitmap(source);
                    }
                }
                catch
                {
                }
                // Choosing a thumb makes it the cover and rebuilds the whole strip so only that
                // thumb shows the cover border.
                thumb.Selected += delegate(int index)
                {
                    _cover = index;
                    RebuildThumbs();
                    UpdatePreview();
                    ScheduleSave();
                };
                thumb.Deleted += delegate(int index)
                {
                    DeleteImage(index);
                };
                _thumbs.Controls.Add(thumb);
            }
            // The "＋" tile appears only while there is room for another screenshot.
            if (_images.Count < MaxImages)
            {
                Button plus = new Button();
                plus.Text = "＋";
                plus.Font = PlusFont;
                plus.FlatStyle = FlatStyle.Flat;
                plus.FlatAppearance.BorderColor = Theme.Border;
                plus.FlatAppearance.BorderSize = 1;
                plus.BackColor = Theme.Card;
                plus.ForeColor = Theme.Orange;
                plus.Size = new Size(40, 40);
                plus.Margin = new Padding(2);
                plus.Cursor = Cursors.Hand;
                plus.TabStop = false;
                plus.Click += delegate { CaptureMore(); };
                _thumbs.Controls.Add(plus);
            }
            _thumbs.ResumeLayout();
        }

        /// <summary>
        /// Out-of-range indexes are ignored. The path, its URL and its file are removed, and a
        /// failed file delete is ignored.
        /// </summary>
        private void DeleteImage(int index)
        {
            if (index < 0 || index >= _images.Count)
            {
                return;
            }
            string path = _images[index];
            _images.RemoveAt(index);
            _urls.Remove(path);
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
            // The cover index is only clamped, not shifted. With 3 images and cover 2, deleting
            // index 2 leaves cover 1; deleting an image before the cover makes the next image the
            // cover unless the clamp applies.
            if (_cover >= _images.Count)
            {
                _cover = Math.Max(0, _images.Count - 1);
            }
            if (_images.Count == 0)
            {
                if (_preview.Picture != null)
                {
                    _preview.Picture.Dispose();
                }
                _preview.Picture = null;
                _preview.CoverText = "等待截图";
            }
            RebuildThumbs();
            UpdatePreview();
            ScheduleSave();
        }

        /// <summary>
        /// Cycles the cover and wraps around: with 3 images, cover 2 becomes 0. With fewer than two
        /// images nothing changes.
        /// </summary>
        private void SetNextCover()
        {
            if (_images.Count < 2)
            {
                return;
            }
            _cover = (_cover + 1) % _images.Count;
            RebuildThumbs();
            UpdatePreview();
            ScheduleSave();
        }

        /// <summary>
        /// Disposes the old preview bitmap before loading a detached copy of the cover file. The
        /// badge reads, for example, "封面图 · 1/3" for cover 0 of 3, even if the file could not be
        /// read.
        /// </summary>
        private void UpdatePreview()
        {
            if (_preview.Picture != null)
            {
                _preview.Picture.Dispose();
            }
            _preview.Picture = null;
            if (_images.Count == 0)
            {
                _preview.CoverText = "等待截图";
                _preview.Invalidate();
                return;
            }
            try
            {
                using (FileStream stream = new FileStream(_images[_cover], FileMode.Open, FileAccess.Read))
                using (Image source = Image.FromStream(stream))
                {
                    _preview.Picture = new Bitmap(source);
                }
            }
            catch
            {
            }
            _preview.CoverText = "封面图 · " + (_cover + 1) + "/" + _images.Count;
            _preview.Invalidate();
        }

        // ---- 标签 ----------------------------------------------------------

        private void RebuildTags()
        {
            // Recreates one chip per tag. Each chip is at least 56 pixels wide, or the text width
            // plus 24.
            _tagFlow.SuspendLayout();
            while (_tagFlow.Controls.Count > 0)
            {
                _tagFlow.Controls[0].Dispose();
            }
            _tagFlow.Controls.Clear();
            foreach (string tag in _tags)
            {
                TabButton chip = new TabButton();
                chip.Text = tag;
                chip.Active = _selectedTags.Contains(tag);
                Size measured = TextRenderer.MeasureText(tag, chip.Font);
                chip.Size = new Size(Math.Max(56, measured.Width + 24), 26);
                chip.Margin = new Padding(0, 0, 6, 6);
                string current = tag;
                // Toggles this chip's tag in _selectedTags and restyles only this chip, without a
                // rebuild.
                chip.Click += delegate
                {
                    if (_selectedTags.Contains(current))
                    {
                        _selectedTags.Remove(current);
                    }
                    else
                    {
                        _selectedTags.Add(current);
                    }
                    chip.Active = _selectedTags.Contains(current);
                    ScheduleSave();
                };
                _tagFlow.Controls.Add(chip);
            }
            _tagFlow.ResumeLayout();
        }

        private void CaptureMore()
        {
            // Captures are blocked while publishing, and again here when the image cap is reached.
            if (_busy)
            {
                return;
            }
            if (_images.Count >= MaxImages)
            {
                MessageBox.Show("最多只能添加 " + MaxImages + " 张截图。", "快速出货", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // A null capture adds nothing.
            Bitmap shot = ScreenshotService.Capture(this);
            if (shot != null)
            {
                AddScreenshot(shot);
            }
        }

        // ---- 数据加载 ------------------------------------------------------

        private void LoadZonesAsync()
        {
            // The continuation runs on a pool thread, so UI work is posted with BeginInvoke. The
            // surrounding catch drops the post if the form can no longer accept it.
            Task.Run(delegate { return ApiClient.ZoneAll(_token); })
                .ContinueWith(delegate(Task<ApiResult> task)
                {
                    ApiResult r = task.Result;
                    if (!r.Ok || r.Data == null)
                    {
                        return;
                    }
                    List<object> list = JsonUtil.GetList(r.Data, "list");
                    if (list == null)
                    {
                        return;
                    }
                    try
                    {
                        BeginInvoke(new Action(delegate
                        {
                            // Adding items can change the combo text, so the typed text is saved
                            // and restored with auto-fill suppressed, followed by a single fill
                            // afterwards.
                            _suppressZoneAuto = true;
                            try
                            {
                                string current = _zone.Text;
                                foreach (object item in list)
                                {
                                    Dictionary<string, object> map = item as Dictionary<string, object>;
                                    if (map == null)
                                    {
                                        continue;
                                    }
                                    string name = JsonUtil.GetString(map, "name");
                                    if (!string.IsNullOrEmpty(name))
                                    {
                                        _zone.Items.Add(name);
                                    }
                                }
                                _zone.Text = current;
                            }
                            finally
                            {
                                _suppressZoneAuto = false;
                            }
                            AutoFillAccount(false);
                        }));
                    }
                    catch
                    {
                    }
                });
        }

        /// <summary>
        /// Role entries are trimmed and kept only when both zone and account are non-empty.
        /// </summary>
        private void LoadRolesAsync()
        {
            Task.Run(delegate { return ApiClient.AccountList(_token); })
                .ContinueWith(delegate(Task<ApiResult> task)
                {
                    ApiResult r = task.Result;
                    if (!r.Ok || r.Data == null)
                    {
                        return;
                    }
                    List<object> list = JsonUtil.GetList(r.Data, "list");
                    if (list == null)
                    {
                        return;
                    }
                    try
                    {
                        BeginInvoke(new Action(delegate
                        {
                            _roles.Clear();
                            foreach (object item in list)
                            {
                                Dictionary<string, object> map = item as Dictionary<string, object>;
                                if (map == null)
                                {
                                    continue;
                                }
                                RoleInfo role = new RoleInfo();
                                role.Zone = JsonUtil.GetString(map, "gameZoneName").Trim();
                                role.Account = JsonUtil.GetString(map, "account").Trim();
                                if (role.Zone.Length > 0 && role.Account.Length > 0)
                                {
                                    _roles.Add(role);
                                }
                            }
                            // Roles count as loaded only here, so the fill right after uses the
                            // new list.
                            _rolesLoaded = true;
                            AutoFillAccount(false);
                        }));
                    }
                    catch
                    {
                    }
                });
        }

        /// <summary>
        /// Matches the first role whose zone equals the trimmed zone text, ignoring case. The
        /// account is written only when it differs, so no extra TextChanged save occurs.
        /// </summary>
        private void AutoFillAccount(bool clearWhenMissing)
        {
            if (_loadingDraft || !_rolesLoaded)
            {
                return;
            }
            string zone = (_zone.Text ?? "").Trim();
            if (zone.Length == 0)
            {
                if (clearWhenMissing && !_loadingDraft)
                {
                    _account.Text = "";
                }
                return;
            }
            RoleInfo match = null;
            foreach (RoleInfo role in _roles)
            {
                if (string.Equals(role.Zone, zone, StringComparison.OrdinalIgnoreCase))
                {
                    match = role;
                    break;
                }
            }
            if (match != null)
            {
                if (_account.Text != match.Account)
                {
                    _account.Text = match.Account;
                }
            }
            else if (clearWhenMissing && _account.Text.Trim().Length > 0 && !_loadingDraft)
            {
                _account.Text = "";
            }
        }

        /// <summary>
        /// Wechat and phone feed ContactWechat and ContactPhone, and they are saved into drafts.
        /// </summary>
        private void LoadProfileAsync()
        {
            Task.Run(delegate { return ApiClient.GetUserInfo(_token); })
                .ContinueWith(delegate(Task<ApiResult> task)
                {
                    ApiResult r = task.Result;
                    if (!r.Ok || r.Data == null)
                    {
                        return;
                    }
                    string wechat = JsonUtil.GetString(r.Data, "wechat");
                    string phone = JsonUtil.GetString(r.Data, "phone");
                    try
                    {
                        BeginInvoke(new Action(delegate
                        {
                            _accountWechat = wechat;
                            _accountPhone = phone;
                        }));
                    }
                    catch
                    {
                    }
                });
        }

        // ---- 草稿 ----------------------------------------------------------

        private void ScheduleSave()
        {
            if (_loadingDraft || _saveTimer == null)
            {
                return;
            }
            _saveTimer.Stop();
            _saveTimer.Start();
        }

        /// <summary>
        /// The zone alone does not count as content, since it starts out as the last used zone.
        /// </summary>
        private bool HasContent()
        {
            return _images.Count > 0
                   || !string.IsNullOrEmpty(_title.Text)
                   || !string.IsNullOrEmpty(_price.Text)
                   || !string.IsNullOrEmpty(_account.Text);
        }

        /// <summary>
        /// Builds a full QuotationDraft snapshot from the form. The image list and URL map are
        /// copied into new collections, so later edits do not change the saved object.
        /// </summary>
        private void SaveDraftNow(bool silent)
        {
            if (_published)
            {
                return;
            }
            // Nothing to keep: any record already stored under this id is removed instead.
            if (!HasContent())
            {
                // 空内容不保存；顺便清掉本表单可能残留的旧记录
                DraftStore.Delete(_draftId);
                return;
            }
            QuotationDraft draft = new QuotationDraft();
            draft.Id = _draftId;
            draft.Type = _type;
            draft.Zone = _zone.Text;
            draft.Account = _account.Text;
            draft.Title = _title.Text;
            draft.Description = "";
            draft.Price = _price.Text;
            draft.PriceUnit = _unit.SelectedIndex == 1 ? 0 : 1;   // 0梦幻币 / 1人民币
            draft.PriceMode = _priceMode;
            draft.Upday = 30;
            draft.Wechat = _accountWechat;
            draft.Phone = _accountPhone;
            draft.Tags = string.Join(",", _tags.ToArray());
            List<string> selected = new List<string>();
            // Only selected tags that are also in _tags are saved, in _tags order.
            foreach (string tag in _tags)
            {
                if (_selectedTags.Contains(tag))
                {
                    selected.Add(tag);
                }
            }
            draft.SelectedTags = string.Join(",", selected.ToArray());
            draft.Images = new List<string>(_images);
            draft.Urls = new Dictionary<string, string>(_urls);
            DraftStore.Save(draft);
            // Only the explicit draft button passes true, and only then are zone and account
            // stored as last used.
            if (silent)
            {
                AppConfig.LastZone = _zone.Text;
                AppConfig.LastAccount = _account.Text;
            }
        }

        /// <summary>
        /// After a successful publish the draft is deleted; otherwise the current state is saved
        /// one last time.
        /// </summary>
        private void OnClosingSave()
        {
            if (_published)
            {
                DraftStore.Delete(_draftId);
                return;
            }
            SaveDraftNow(false);
        }

        /// <summary>
        /// Offers the most recent stored draft unless it is this form's own. On Yes, its id is
        /// adopted so later saves overwrite it.
        /// </summary>
        private void CheckDraft()
        {
            QuotationDraft latest = DraftStore.Latest();
            if (latest == null || latest.Id == _draftId)
            {
                return;
            }
            DialogResult result = MessageBox.Show("发现一份未完成的出货草稿，是否继续编辑？", "快速出货",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result != DialogResult.Yes)
            {
                return;
            }
            _draftId = latest.Id;
            LoadDraft(latest);
        }

        /// <summary>
        /// Fills the form from a draft with both guard flags set, so none of the field changes
        /// schedule a save, mark the title, or auto-fill the account. The finally block clears the
        /// flags even on error.
        /// </summary>
        private void LoadDraft(QuotationDraft draft)
        {
            _loadingDraft = true;
            _suppressZoneAuto = true;
            try
            {
                _type = 2;
                _priceMode = draft.PriceMode == 1 ? 1 : 2;
                StylePriceModeButtons();
                _zone.Text = draft.Zone;
                _account.Text = draft.Account;
                _title.Text = draft.Title;
                _price.Text = draft.Price;
                // Inverse of the unit mapping used when saving: priceUnit 0 selects 梦幻币 (index 1),
                // anything else 人民币.
                _unit.SelectedIndex = draft.PriceUnit == 0 ? 1 : 0;
                _tags.Clear();
                _selectedTags.Clear();
                // Stored tags are split on commas, trimmed and de-duplicated in order.
                if (!string.IsNullOrEmpty(draft.Tags))
                {
                    foreach (string part in draft.Tags.Split(','))
                    {
                        string tag = part.Trim();
                        if (tag.Length > 0 && !_tags.Contains(tag))
                        {
                            _tags.Add(tag);
                        }
                    }
                }
                if (!string.IsNullOrEmpty(draft.SelectedTags))
                {
                    foreach (string part in draft.SelectedTags.Split(','))
                    {
                        string tag = part.Trim();
                        if (tag.Length > 0)
                        {
                            _selectedTags.Add(tag);
                        }
                    }
                }
                else
                {
                    foreach (string tag in _tags)
                    {
                        _selectedTags.Add(tag);
                    }
                }
                RebuildTags();
                ApplyPriceModeLayout();
                _images.Clear();
                _urls.Clear();
                // Only image paths whose files still exist are restored, each with its saved URL
                // if one was recorded.
                if (draft.Images != null)
                {
                    foreach (string path in draft.Images)
                    {
                        if (File.Exists(path))
                        {
                            _images.Add(path);
                            if (draft.Urls != null && draft.Urls.ContainsKey(path))
                            {
                                _urls[path] = draft.Urls[path];
                            }
                        }
                    }
                }
                // The cover is reset to the first restored image.
                _cover = 0;
                RebuildThumbs();
                UpdatePreview();
                SetStatus("已恢复草稿，核对信息后可继续发布", Theme.SubText);
            }
            finally
            {
                _loadingDraft = false;
                _suppressZoneAuto = false;
            }
        }

        // ---- 发布 ----------------------------------------------------------

        private bool ValidateForm()
        {
            // Checks run in a fixed order and stop at the first failure with a message: images,
            // zone, role ID, price, contacts, then description.
            if (_images.Count == 0)
            {
                MessageBox.Show("请先按截图快捷键，或点击「继续截图」。", "快速出货", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            if (string.IsNullOrWhiteSpace(_zone.Text))
            {
                MessageBox.Show("请填写所在大区。", "快速出货", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            if (string.IsNullOrWhiteSpace(_account.Text))
            {
                MessageBox.Show("请填写角色 ID。", "快速出货", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            // In self-priced mode the price must parse with the invariant culture, so "." is the
            // decimal point, and must be above zero. Buyer-priced listings skip this check.
            if (_priceMode != 1)
            {
                decimal price;
                if (!decimal.TryParse(_price.Text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out price) || price <= 0)
                {
                    MessageBox.Show("请填写正确的价格。", "快速出货", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }
            }
            if (string.IsNullOrWhiteSpace(ContactWechat()) || string.IsNullOrWhiteSpace(ContactPhone()))
            {
                MessageBox.Show("当前账号未绑定微信号或手机号，请先到平台【我的】页面完善资料后再发布。", "快速出货",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            if (string.IsNullOrWhiteSpace(_title.Text))
            {
                MessageBox.Show("请填写报价描述。", "快速出货", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Trimmed wechat from the profile request, or empty.
        /// </summary>
        private string ContactWechat()
        {
            return string.IsNullOrEmpty(_accountWechat) ? "" : _accountWechat.Trim();
        }

        /// <summary>
        /// Falls back to the profile passed in when the profile request gave no phone; the result
        /// is trimmed, or empty.
        /// </summary>
        private string ContactPhone()
        {
            string phone = string.IsNullOrEmpty(_accountPhone) ? _profile.Phone : _accountPhone;
            return string.IsNullOrEmpty(phone) ? "" : phone.Trim();
        }

        /// <summary>
        /// Runs on the UI thread. _busy and the disabled button prevent a second run while awaits
        /// are pending, and the finally block re-enables both on every exit path.
        /// </summary>
        private async void Publish()
        {
            if (_busy || !ValidateForm())
            {
                return;
            }
            _busy = true;
            SetBusy(true);
            try
            {
                if (!await EnsureUploaded())
                {
                    return;
                }
                if (IsDisposed)
                {
                    return;
                }
                // The cover URL is read straight from _urls, relying on EnsureUploaded having
                // uploaded it.
                string coverUrl = _urls[_images[_cover]];
                string name = Truncate(_title.Text.Trim(), 30);

                // 发布前 AI 审核；接口不可用时询问是否继续提交，最终以平台审核结果为准。
                SetStatus("审核中...", Theme.SubText);
                ApiResult audit = await Task.Run(delegate { return ApiClient.AiAudit(coverUrl, name); });
                if (IsDisposed)
                {
                    return;
                }
                // A failed audit stops publishing. If the audit call itself fails, the user
                // decides whether to continue.
                if (audit.Ok && audit.Data != null)
                {
                    AiAuditResult result = AiAuditResult.Parse(audit.Data);
                    if (!result.Pass)
                    {
                        SetStatus("审核未通过，请更换图片或修改标题后重试", Theme.Red);
                        ShowAuditFailed();
                        return;
                    }
                }
                else if (MessageBox.Show("审核服务暂时不可用，是否继续发布？审核结果以平台为准。",
                             "快速出货", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    return;
                }

                List<string> tags = new List<string>();
                foreach (string tag in _tags)
                {
                    if (_selectedTags.Contains(tag))
                    {
                        tags.Add(tag);
                    }
                }
                // Buyer-priced listings send a price of 0.
                decimal price = 0;
                if (_priceMode != 1)
                {
                    decimal.TryParse(_price.Text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out price);
                }
                Dictionary<string, object> body = new Dictionary<string, object>();
                body["type"] = _type;
                body["name"] = name;
                body["namePrefix"] = "";
                // The full name is also sent as nameSuffix, with an empty prefix.
                body["nameSuffix"] = name;
                body["tags"] = string.Join(",", tags.ToArray());
                body["priceMode"] = _priceMode;
                body["price"] = price;
                body["priceUnit"] = _unit.SelectedIndex == 1 ? 0 : 1;   // 0梦幻币 / 1人民币
                // All uploaded URLs in thumbnail order, which is not necessarily cover first.
                body["image"] = string.Join(",", ImageUrls().ToArray());
                body["game_zone_name"] = _zone.Text.Trim();
                body["account"] = _account.Text.Trim();
                body["wechat"] = ContactWechat();
                body["phone"] = ContactPhone();
                body["upday"] = 30;
                body["coin"] = 0;
                SetStatus("正在发布报价...", Theme.SubText);
                ApiResult r = await Task.Run(delegate { return ApiClient.QuotationAdd(_token, body); });
                // On failure the draft is kept and the form stays open for another attempt.
                if (!r.Ok)
                {
                    SetStatus("发布失败：" + r.Msg, Theme.Red);
                    MessageBox.Show(r.Msg, "发布失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // A status of 3 means listed right away and 2 means under review; any other value,
                // including a missing Data, gets the generic message.
                int status = r.Data == null ? 0 : JsonUtil.GetInt(r.Data, "status");
                // Set before Close so the closing handler deletes the draft instead of saving it
                // again.
                _published = true;
                DraftStore.Delete(_draftId);
                AppConfig.LastZone = _zone.Text.Trim();
                AppConfig.LastAccount = _account.Text.Trim();
                if (_onPublished != null)
                {
                    _onPublished.Invoke();
                }
                string message = status == 3
                                 ? "发布成功，报价已自动上架。"
                                 : (status == 2 ? "发布成功，正在审核中，结果会同步到「消息」。" : "发布成功，审核结果请查看「消息」。");
                SetStatus(message, Theme.Green);
                MessageBox.Show(message, "快速出货", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            }
            catch (Exception ex)
            {
                MhxyTools.Diagnostics.Write("快速出货发布异常：" + ex.Message);
                SetStatus("发布异常：" + ex.Message, Theme.Red);
            }
            finally
            {
                _busy = false;
                SetBusy(false);
            }
        }

        /// <summary>
        /// Shows a small modal notice owned by this form; the using block disposes it after it
        /// closes.
        /// </summary>
        private void ShowAuditFailed()
        {
            using (Form dialog = new Form())
            {
                dialog.Text = "审核未通过";
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                dialog.ShowInTaskbar = false;
                dialog.BackColor = Theme.Bg;
                dialog.ForeColor = Theme.Text;
                dialog.Font = Theme.FontBase;
                dialog.ClientSize = new Size(360, 148);
                Icon icon = Theme.LoadEmbeddedIcon("MhxyShout.app.ico");
                if (icon != null)
                {
                    dialog.Icon = icon;
                }
                Label body = Theme.MakeLabel("经审核，上传的图片与游戏无关/标题为无意义标题", Theme.FontBase, Theme.Text);
                body.MaximumSize = new Size(312, 0);
                body.Location = new Point(24, 24);
                dialog.Controls.Add(body);
                Button okBtn = Theme.MakeButton("好的", Theme.Orange, Color.FromArgb(33, 26, 9));
                okBtn.SetBounds(236, 96, 100, 34);
                okBtn.DialogResult = DialogResult.OK;
                dialog.Controls.Add(okBtn);
                dialog.AcceptButton = okBtn;
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// URLs of the current images in order, skipping any image without an uploaded URL.
        /// </summary>
        private List<string> ImageUrls()
        {
            List<string> urls = new List<string>();
            foreach (string path in _images)
            {
                string url;
                if (_urls.TryGetValue(path, out url) && !string.IsNullOrEmpty(url))
                {
                    urls.Add(url);
                }
            }
            return urls;
        }

        /// <summary>
        /// Uploads missing images one at a time. The first failure stops the loop and returns
        /// false, keeping the URLs gathered so far.
        /// </summary>
        private async Task<bool> EnsureUploaded()
        {
            // Thumbnails stay clickable while an upload runs, so the loop walks a copy of the list
            // and skips paths deleted meanwhile.
            foreach (string path in _images.ToArray())
            {
                string url;
                if (!_images.Contains(path) || _urls.TryGetValue(path, out url) && !string.IsNullOrEmpty(url))
                {
                    continue;
                }
                SetStatus("正在上传截图...", Theme.SubText);
                ApiResult up = await Task.Run(delegate { return ApiClient.UploadImage(_token, path); });
                string uploaded = up.Root == null ? "" : JsonUtil.GetString(up.Root, "url");
                if (!up.Ok || string.IsNullOrEmpty(uploaded))
                {
                    SetStatus("截图上传失败：" + up.Msg, Theme.Red);
                    return false;
                }
                _urls[path] = uploaded;
            }
            // With every screenshot deleted there is no cover left to publish.
            return _images.Count > 0;
        }

        /// <summary>
        /// Skipped once the form is disposed, which can already be true when the finally in Publish
        /// runs after Close.
        /// </summary>
        private void SetBusy(bool busy)
        {
            if (IsDisposed)
            {
                return;
            }
            _publishButton.Enabled = !busy;
            _publishButton.Text = busy ? "发布中..." : "审核并发布";
        }

        /// <summary>
        /// Can be called from worker threads: off the UI thread it posts itself through
        /// BeginInvoke, and a post that fails is dropped.
        /// </summary>
        private void SetStatus(string text, Color color)
        {
            if (IsDisposed)
            {
                return;
            }
            if (InvokeRequired)
            {
                try
                {
                    BeginInvoke(new Action(delegate { SetStatus(text, color); }));
                }
                catch
                {
                }
                return;
            }
            _status.Text = text;
            _status.ForeColor = color;
        }

        /// <summary>
        /// Cuts by UTF-16 code units; for example "abcdef" with max 3 gives "abc". A null or empty
        /// text gives "".
        /// </summary>
        private static string Truncate(string text, int max)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            return text.Length > max ? text.Substring(0, max) : text;
        }

        /// <summary>
        /// One zone and account pair from the role list, both already trimmed.
        /// </summary>
        private sealed class RoleInfo
        {
            public string Zone = "";
            public string Account = "";
        }

        /// <summary>左侧大预览图。</summary>
        private sealed class PreviewBox : Control
        {
            public Image Picture;
            public string CoverText = "等待截图";

            public PreviewBox()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                                                 | ControlStyles.SupportsTransparentBackColor
                                                 | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Color.Transparent;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && Picture != null)
                {
                    Picture.Dispose();
                    Picture = null;
                }
                base.Dispose(disposing);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Rectangle rect = new Rectangle(0, 0, Width - 1, Height - 1);
                using (GraphicsPath path = Theme.Round(rect, 10))
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(20, 17, 24)))
                {
                    g.FillPath(fill, path);
                    using (Pen border = new Pen(Theme.Border))
                    {
                        g.DrawPath(border, path);
                    }
                }
                if (Picture != null)
                {
                    // Fits the image inside a 5-pixel margin and centres it. A 1920×1080 shot in
                    // the 266×180 box scales by about 0.133 to roughly 256×144 at about (5, 18).
                    double scale = Math.Min((double)(Width - 10) / Picture.Width, (double)(Height - 10) / Picture.Height);
                    int w = Math.Max(1, (int)(Picture.Width * scale));
                    int h = Math.Max(1, (int)(Picture.Height * scale));
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(Picture, (Width - w) / 2, (Height - h) / 2, w, h);
                }
                else
                {
                    // With no picture, a hint is drawn in the middle of the box.
                    TextRenderer.DrawText(g, "按 Ctrl+Alt+A 截图", Theme.FontBase, rect, Theme.SubText,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
                // The cover badge in the top-left corner is drawn over the image.
                Rectangle badge = new Rectangle(8, 8, 110, 20);
                using (SolidBrush mask = new SolidBrush(Color.FromArgb(200, 11, 11, 15)))
                {
                    g.FillRectangle(mask, badge);
                }
                TextRenderer.DrawText(g, CoverText, Theme.FontSmall, badge, Theme.SubText,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }

        /// <summary>缩略图（点击整体选中为封面，右上角 × 删除）。</summary>
        private sealed class ThumbControl : Control
        {
            public Image Picture;
            public bool IsCover;
            public int Index;
            /// <summary>
            /// Shared by all thumbs and never disposed.
            /// </summary>
            private static readonly Font CloseFont = new Font("微软雅黑", 8F);

            public event Action<int> Selected;
            public event Action<int> Deleted;

            public ThumbControl()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                                                 | ControlStyles.AllPaintingInWmPaint
                                                 | ControlStyles.OptimizedDoubleBuffer, true);
                Cursor = Cursors.Hand;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && Picture != null)
                {
                    Picture.Dispose();
                    Picture = null;
                }
                base.Dispose(disposing);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Rectangle rect = new Rectangle(0, 0, Width - 1, Height - 1);
                using (GraphicsPath path = Theme.Round(rect, 6))
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(20, 17, 24)))
                {
                    g.FillPath(fill, path);
                }
                if (Picture != null)
                {
                    // Fits the picture inside a 3-pixel margin and centres it.
                    double scale = Math.Min((double)(Width - 6) / Picture.Width, (double)(Height - 6) / Picture.Height);
                    int w = Math.Max(1, (int)(Picture.Width * scale));
                    int h = Math.Max(1, (int)(Picture.Height * scale));
                    g.DrawImage(Picture, (Width - w) / 2, (Height - h) / 2, w, h);
                }
                // The cover thumb gets a 2-pixel orange border; the others get a 1-pixel border.
                using (Pen border = new Pen(IsCover ? Theme.Orange : Theme.Border, IsCover ? 2 : 1))
                {
                    g.DrawRectangle(border, rect);
                }
                Rectangle closeRect = new Rectangle(Width - 15, 0, 15, 15);
                using (SolidBrush mask = new SolidBrush(Color.FromArgb(220, 58, 52, 40)))
                {
                    g.FillRectangle(mask, closeRect);
                }
                TextRenderer.DrawText(g, "×", CloseFont, closeRect, Theme.Text,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                // A press in the top-right 16-pixel square deletes, which is slightly larger than
                // the 15-pixel × drawn there; for a 40-pixel thumb that is x ≥ 24 and y ≤ 16. Any
                // other press selects.
                if (e.X >= Width - 16 && e.Y <= 16)
                {
                    Action<int> deleted = Deleted;
                    if (deleted != null)
                    {
                        deleted(Index);
                    }
                }
                else
                {
                    Action<int> selected = Selected;
                    if (selected != null)
                    {
                        selected(Index);
                    }
                }
            }
        }
    }
}
