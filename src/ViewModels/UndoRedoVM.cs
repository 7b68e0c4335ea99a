/*
 * Undo history whose top entry is always the current scene state. Undo pops that entry, restores
 * the new top and moves the popped state onto the redo stack, so undo is only enabled with at
 * least two entries. A new push clears the redo history and may store a redo action, which then
 * takes precedence over the redo stack. The constructor registers the instance as the
 * application's iUndoStack.
 */
using Caliburn.Micro;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DallaNo.ViewModels;
using System;

namespace DallaNo.ViewModels
{
	public class UndoRedoVM : PropertyChangedBase, iUndoStack
	{
		private readonly MainWindowViewModel owner;
		private Action redoAction;
		private readonly Stack<SceneState> m_stack = new Stack<SceneState>();
		private readonly Stack<SceneState> redoStack = new Stack<SceneState>();

		public UndoRedoVM(MainWindowViewModel owner)
		{
			this.owner = owner;
			AppBootstrapper.current.registerInstance<iUndoStack>(this);
		}

		private static Interop.RenderView renderView => IoC.Get<Interop.RenderView>();

		private void pushUndoState(SceneState state)
		{
			m_stack.Push(state);

			// The top entry is the current state, so undo becomes possible only once a second
			// entry exists.
			if (!CanEditUndo && m_stack.Count > 1)
			{
				CanEditUndo = true;
				NotifyOfPropertyChange(() => CanEditUndo);
			}
		}

		void iUndoStack.push() => pushImpl(null);

		void iUndoStack.pushWithRedo(Action act) => pushImpl(act);

		private void pushImpl(Action actRedo)
		{
			pushUndoState(renderView.getState());
			redoStack.Clear();
			redoAction = actRedo;
			enableRedo(actRedo != null);
		}

		private void enableRedo(bool e = true)
		{
			if (CanEditRedo != e)
			{
				CanEditRedo = e;
				NotifyOfPropertyChange(() => CanEditRedo);
			}
		}

		public bool CanEditUndo { get; private set; }

		public void EditUndo() => owner.Undo();

		public async Task undoImpl()
		{
			if (!CanEditUndo)
				return;

			var state = m_stack.Pop();
			// First() on a Stack returns the top entry, which is the state before the one just
			// popped.
			await renderView.restoreState(m_stack.First());

			if (m_stack.Count <= 1)
			{
				CanEditUndo = false;
				NotifyOfPropertyChange(() => CanEditUndo);
			}
			// After an undo, redo always comes from the stack, never from an earlier redo action.
			redoAction = null;
			redoStack.Push(state);
			enableRedo(true);
		}

		public bool CanEditRedo { get; private set; }

		public void EditRedo() => owner.Redo();

		/// <summary>
		/// A stored redo action replaces stack-based redo and is handed to UndoStack.setRedoAction
		/// before it runs.
		/// </summary>
		public async Task redoImpl()
		{
			if (redoAction != null)
			{
				UndoStack.setRedoAction(redoAction);
				redoAction();
			}
			else if (redoStack.Count > 0)
			{
				var state = redoStack.Pop();
				await renderView.restoreState(state);
				// Pushed back so the restored state becomes the current top again and undo can
				// reach it.
				pushUndoState(state);
				if (redoStack.Count <= 0)
					enableRedo(false);
			}
		}
	}
}
