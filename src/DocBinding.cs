/*
 * Ties one PlainEditor to the Doc it shows and saves edits in the background. Each user change
 * marks the binding dirty and restarts a 1.5-second timer. When the timer fires outside an IME
 * composition, Flush writes the editor text through Doc.Save and raises Saved, or raises
 * SaveFailed. Open and Close flush and seal the previous Doc before switching. A revision opened
 * by an edit is rolled back instead of saved when the text ends up unchanged.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalvaVex
{
    class DocBinding
    {
        public readonly PlainEditor Ed;
        public Doc Doc { get; private set; }
        public bool Dirty { get; private set; }
        public DateTime? LastSaved;
        public event Action<DocBinding> Saved;
        public event Action<DocBinding> RevOpened;
        public event Action<DocBinding> Edited;
        public event Action<DocBinding, Exception> SaveFailed;

        readonly Timer timer = new Timer { Interval = 1500 };
        /// <summary>
        /// Doc.Rev as it was before BeginEdit opened a new revision; -1 means there is nothing to
        /// roll back.
        /// </summary>
        int revBeforeEdit = -1;

        public DocBinding(PlainEditor ed)
        {
            Ed = ed;
            ed.UserChanged += (s, e) => OnUserChanged();
            timer.Tick += (s, e) =>
            {
                // While the IME is composing, the timer keeps running and ticks again later, so a
                // half-built syllable is never saved. CompositionEnded restarts it if needed.
                if (Ed.Composing) return;
                timer.Stop();
                Flush();
            };
            ed.CompositionEnded += (s, e) => { if (Dirty && !timer.Enabled) timer.Start(); };
        }

        void OnUserChanged()
        {
            if (Doc == null) return;
            int before = Doc.Rev;
            // The earlier Rev is remembered only when BeginEdit returns true, so later keystrokes
            // in the same revision keep the first value.
            if (Doc.BeginEdit()) { revBeforeEdit = before; if (RevOpened != null) RevOpened(this); }
            Dirty = true;
            // Stop then Start is a debounce: each keystroke pushes the save back a full 1.5
            // seconds.
            timer.Stop();
            timer.Start();
            if (Edited != null) Edited(this);
        }

        public void Open(Doc d, int caret = 0)
        {
            Close();
            Doc = d;
            // A null Doc leaves an empty, read-only editor.
            Ed.ReadOnly = d == null;
            Ed.BackColor = Color.White;
            Ed.SetText((d != null ? d.Text : null) ?? "", caret);
            Dirty = false;
            LastSaved = d != null ? d.RevInfoOf(d.Rev)?.Time : null;
            revBeforeEdit = -1;
        }

        public void Close()
        {
            Flush();
            if (Doc != null) Doc.Seal();
            Doc = null;
            Dirty = false;
        }

        public void Seal()
        {
            Flush();
            if (Doc != null) Doc.Seal();
        }

        public void Flush()
        {
            timer.Stop();
            if (Doc == null || !Dirty) return;
            string t = Ed.Text;
            // Text typed and then undone back to the stored text, in a revision with no RevInfo
            // yet, is not saved: Rev goes back to its value before the edit and the Doc is sealed
            // again.
            if (revBeforeEdit >= 0 && t == Doc.Text && Doc.RevInfoOf(Doc.Rev) == null)
            {
                Doc.Rev = revBeforeEdit;
                Doc.Sealed = true;
                revBeforeEdit = -1;
                Dirty = false;
                if (Saved != null) Saved(this);
                return;
            }
            try
            {
                Doc.Save(t, null);
                Dirty = false;
                revBeforeEdit = -1;
                LastSaved = DateTime.Now;
                if (Saved != null) Saved(this);
            }
            catch (Exception ex) { if (SaveFailed != null) SaveFailed(this, ex); }
        }

        public void Reload()
        {
            if (Doc == null) return;
            // The caret is clamped because the reloaded text may be shorter than the text the
            // editor held.
            int caret = Math.Min(Ed.SelectionStart, Doc.Text.Length);
            Ed.SetText(Doc.Text, caret);
            Dirty = false;
            revBeforeEdit = -1;
            LastSaved = Doc.RevInfoOf(Doc.Rev)?.Time;
        }

        public void RevsRenumbered()
        {
            // Old revision numbers no longer match, so the rollback in Flush must not restore one.
            revBeforeEdit = -1;
        }

        public void ReplaceAll(string text, string note)
        {
            if (Doc == null) return;
            Doc.Save(text, note);
            Reload();
            if (Saved != null) Saved(this);
        }
    }
}
