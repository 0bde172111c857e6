using System.Collections.Generic;
using System.Linq;

namespace CyreNia.ViewModel
{
    /// <summary>
    /// The rig's edits, undone and redone: the whole rig before each, fifty deep.
    /// The snapshots are the rig's own save text, so they restore exactly and the
    /// editing windows refresh from one place: RestoreRig.
    /// </summary>
    internal sealed class RigUndo
    {
        #region Constants

        public const int Steps = 50;

        #endregion

        #region Fields

        private readonly List<string> past = new List<string>();
        private readonly List<string> future = new List<string>();

        #endregion

        #region Properties

        /// <summary>
        /// The last entry of past is the current state, so with one entry there is nothing to undo.
        /// </summary>
        public bool CanUndo => past.Count > 1;

        public bool CanRedo => future.Count > 0;

        #endregion

        #region Methods

        public void Reset(string now)
        {
            past.Clear();
            future.Clear();

            if (now != null) past.Add(now);
        }

        public void Record(string now)
        {
            // Null text, or text equal to the current state, is not a step. Recording an unchanged
            // rig therefore keeps the redos.
            if (now == null || (past.Count > 0 && past[past.Count - 1] == now)) return;

            past.Add(now);
            // A new edit drops the redos. past then keeps at most Steps + 1 entries: the current
            // state plus fifty earlier ones.
            future.Clear();

            while (past.Count > Steps + 1) past.RemoveAt(0);   // The front is what was committed before these edits.
        }

        /// <summary>The save text to go back to, or null at the start.</summary>
        public string Undo()
        {
            if (!CanUndo) return null;

            // The current state moves to future, and the one before it is returned as the state to
            // restore.
            future.Add(past[past.Count - 1]);
            past.RemoveAt(past.Count - 1);

            return past[past.Count - 1];
        }

        public string Redo()
        {
            if (!CanRedo) return null;

            string next = future[future.Count - 1];
            future.RemoveAt(future.Count - 1);

            past.Add(next);

            return next;
        }

        /// <summary>A mended edit, not a new one: replaces the current step, keeps the redos.</summary>
        public void Amend(string now)
        {
            if (now == null) return;

            // With nothing recorded yet, Amend starts the history rather than replacing a step.
            if (past.Count == 0) past.Add(now);
            else past[past.Count - 1] = now;
        }

        #endregion
    }
}
