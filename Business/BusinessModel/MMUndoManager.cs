/*
 * Keeps undo and redo history as two stacks; each entry is a list of (do, undo) action pairs.
 * Steps registered while a transaction is open collect in one list, which is pushed as a single
 * entry when the outermost transaction ends. Outside a transaction, each step becomes its own
 * entry. Any new entry clears the redo stack, and the replaying flag stops actions run by Undo or
 * Redo from being registered again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Business.BusinessModel
{
    /// <summary>
    /// 撤销管理：每一步由"执行"与"撤销"两个操作组成，一个事务中的步骤一起撤销、重做
    /// </summary>
    public class MMUndoManager
    {
        private readonly Stack<List<Tuple<Action, Action>>> undoStack = new Stack<List<Tuple<Action, Action>>>();
        private readonly Stack<List<Tuple<Action, Action>>> redoStack = new Stack<List<Tuple<Action, Action>>>();
        private List<Tuple<Action, Action>> transaction;
        /// <summary>
        /// Nesting depth: only the outermost begin creates the list, and only the matching
        /// outermost end pushes it. For example, begin, begin, register A, end, register B, end
        /// gives one entry [A, B].
        /// </summary>
        private int transactionDepth;
        private bool replaying;

        public bool isInTransection => transactionDepth > 0;

        /// <summary>
        /// 能否撤销、重做可能已改变（登记了一步、撤销或重做之后）
        /// </summary>
        public event Action StateChanged;

        public void beginTransaction()
        {
            if (transactionDepth++ == 0)
            {
                transaction = new List<Tuple<Action, Action>>();
            }
        }

        public void endTransaction()
        {
            // An end with no open transaction does nothing, so extra calls cannot drive the depth
            // below zero.
            if (transactionDepth == 0 || --transactionDepth > 0)
            {
                return;
            }
            // An empty transaction is dropped and leaves the redo history as it was.
            if (transaction.Count > 0)
            {
                undoStack.Push(transaction);
                redoStack.Clear();
                StateChanged?.Invoke();
            }
            transaction = null;
        }

        /// <summary>
        /// 执行 action 并登记一步：撤销时执行 undoAction，重做时再执行 action。撤销、重做过程中只执行不登记
        /// </summary>
        public void RunAndRegisterUndoAction(Action action, Action undoAction)
        {
            // The action runs before anything is recorded, so if it throws, no step is registered.
            action();
            if (replaying)
            {
                return;
            }
            var step = Tuple.Create(action, undoAction);
            if (isInTransection)
            {
                transaction.Add(step);
            }
            else
            {
                undoStack.Push(new List<Tuple<Action, Action>> { step });
                redoStack.Clear();
                StateChanged?.Invoke();
            }
        }

        /// <summary>
        /// 在一个事务中执行，其中登记的步骤作为一步撤销
        /// </summary>
        public void RunActionInUndoTransaction(Action action)
        {
            beginTransaction();
            try
            {
                action();
            }
            finally
            {
                endTransaction();
            }
        }

        public bool CanUndo() => undoStack.Count > 0;

        public bool CanRedo() => redoStack.Count > 0;

        public void Undo()
        {
            if (CanUndo())
            {
                var steps = undoStack.Pop();
                // Undo actions run in reverse order: for an entry [A, B], B's undo runs before
                // A's, while Redo replays A and then B.
                Replay(steps.AsEnumerable().Reverse().Select(s => s.Item2));
                redoStack.Push(steps);
                StateChanged?.Invoke();
            }
        }

        public void Redo()
        {
            if (CanRedo())
            {
                var steps = redoStack.Pop();
                Replay(steps.Select(s => s.Item1));
                undoStack.Push(steps);
                StateChanged?.Invoke();
            }
        }

        private void Replay(IEnumerable<Action> actions)
        {
            replaying = true;
            try
            {
                foreach (var action in actions)
                {
                    action();
                }
            }
            finally
            {
                replaying = false;
            }
        }
    }
}
