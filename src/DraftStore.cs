using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace MhxyShout
{
    /// <summary>未发布的出货草稿，字段与 QuickSellForm 的表单一一对应。</summary>
    internal sealed class QuotationDraft
    {
        public string Id = "";
        public int Type;
        public string Zone = "";
        public string Account = "";
        public string Title = "";
        public string Description = "";
        public string Price = "";
        public int PriceUnit;
        public int PriceMode;
        public int Upday;
        public string Wechat = "";
        public string Phone = "";
        public string Tags = "";
        public string SelectedTags = "";
        public List<string> Images = new List<string>();
        public Dictionary<string, string> Urls = new Dictionary<string, string>();
    }

    /// <summary>
    /// Drafts live in the local data folder's drafts folder: one {id}.json each, with the draft's
    /// screenshots in the folder {id} beside it.
    /// </summary>
    internal static class DraftStore
    {
        private static string Root
        {
            get { return Path.Combine(AppConfig.DataDir, "drafts"); }
        }

        public static string NewId()
        {
            return DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        public static string ImageDir(string id)
        {
            return Path.Combine(Root, id);
        }

        public static string ImagePath(string id, int seq)
        {
            return Path.Combine(ImageDir(id), "shot" + seq + ".png");
        }

        /// <summary>A failed write is logged, never thrown: autosave runs from a timer.</summary>
        public static void Save(QuotationDraft draft)
        {
            try
            {
                Directory.CreateDirectory(Root);
                File.WriteAllText(Path.Combine(Root, draft.Id + ".json"), new JavaScriptSerializer().Serialize(draft), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                MhxyTools.Diagnostics.Write("保存草稿失败：" + ex.Message);
            }
        }

        /// <summary>The most recently saved draft that can be read, or null.</summary>
        public static QuotationDraft Latest()
        {
            if (!Directory.Exists(Root)) return null;
            List<FileInfo> files = new List<FileInfo>(new DirectoryInfo(Root).GetFiles("*.json"));
            files.Sort(delegate(FileInfo a, FileInfo b) { return b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc); });
            foreach (FileInfo file in files)
            {
                try
                {
                    QuotationDraft draft = new JavaScriptSerializer().Deserialize<QuotationDraft>(File.ReadAllText(file.FullName, Encoding.UTF8));
                    if (draft != null && !string.IsNullOrEmpty(draft.Id)) return draft;
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>Removes the draft and its screenshot folder. Missing files are ignored.</summary>
        public static void Delete(string id)
        {
            try
            {
                string file = Path.Combine(Root, id + ".json");
                if (File.Exists(file)) File.Delete(file);
                if (Directory.Exists(ImageDir(id))) Directory.Delete(ImageDir(id), true);
            }
            catch (Exception ex)
            {
                MhxyTools.Diagnostics.Write("删除草稿失败：" + ex.Message);
            }
        }
    }
}
