/*
 * Drives the copy, duplicate and paste commands for the main window. Clipboard changes, plus one
 * delayed check at startup, set CanEditPaste by looking for clipboard entries that resolve to
 * models. An absolute path matching a model already in the render view counts first; otherwise an
 * existing .stl file counts. Selection messages from the event aggregator enable or disable copy
 * and duplicate together. Copy places the selected model's path on the clipboard. Paste and
 * duplicate forward to the owning MainWindowViewModel: paste pushes an undo step only when the
 * owner reports success, duplicate whenever it completes.
 */
using System.Threading;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Caliburn.Micro;
using DallaNo.Views;
using DallaNo.ViewControllers;
using DallaNo.Interop;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;

using RenderViewClipboardData = System.Collections.Generic.IEnumerable<DallaNo.Union2<DallaNo.Interop.Model, string>>;

namespace DallaNo.ViewModels
{
  public class CopyPasteVM : PropertyChangedBase, IHandle<ModelSelected>
  {
    public CopyPasteVM(MainWindowViewModel owner)
    {
      this.owner = owner;
      ClipboardMonitor.OnClipboardChange += onClipboardChange;
      ClipboardMonitor.Start();
      IoC.Get<IEventAggregator>().Subscribe(this);
      // Not awaited; the first paste check runs after a 750 ms delay.
      initializeAsync();
      CanEditPaste = false;
    }
    private async void initializeAsync()
    {
      await Task.Delay(750);
      // onClipboardChange ignores its format and data arguments and rereads the clipboard itself,
      // so a null payload is enough here.
      onClipboardChange(ClipboardMonitor.ClipboardFormat.StringFormat, null);
    }

    internal void setRenderView(RenderView renderView)
    {
      this.renderView = renderView;
    }

    /// <summary>
    /// async void, so exceptions are caught here, and a failed read leaves CanEditPaste unchanged.
    /// </summary>
    private async void onClipboardChange(ClipboardMonitor.ClipboardFormat format, object data)
    {
      try
      {
        enablePaste(await anyModelInClipboard());
      }
      catch (Exception e)
      {
        Logger.logWarning(e, "Unable to read clipboard");
      }
    }

    async Task IHandle<ModelSelected>.HandleAsync(ModelSelected model, CancellationToken ct)
    {
      bool bCanCopy = model.model != null;
      if (bCanCopy == CanEditCopy) return; //avoid firing property events for no change

      enableCopy(bCanCopy);
    }

    /// <summary>
    /// Copy and duplicate share m_bCanCopy, so they are always enabled and notified together.
    /// </summary>
    public bool CanEditCopy
    {
      get
      {
        return m_bCanCopy;
      }
    }
    public bool CanEditDuplicate
    {
      get
      {
        return m_bCanCopy;
      }
    }
    public bool CanEditPaste { get; private set; }
    private bool m_bCanCopy;
    private void enableCopy(bool val)
    {
      if (m_bCanCopy == val) return;
      m_bCanCopy = val;
      NotifyOfPropertyChange(() => CanEditCopy);
      NotifyOfPropertyChange(() => CanEditDuplicate);
    }
    private void enablePaste(bool val)
    {
      if (val == CanEditPaste) return;
      CanEditPaste = val;
      NotifyOfPropertyChange(() => CanEditPaste);
    }

    private static readonly char[] invalidPathChars = Path.GetInvalidPathChars();

    /// <summary>
    /// Returns null for text containing invalid path characters, for relative paths such as
    /// part.stl, or for anything GetFullPath rejects. Rooted input is normalized, so
    /// C:\jobs\..\a.stl becomes C:\jobs\a.stl.
    /// </summary>
    private static string tryParseAbsolutePath(string txt)
    {
      try
      {
        if (txt.IndexOfAny(invalidPathChars) >= 0) return null;
        if (!Path.IsPathRooted(txt)) return null;
        return Path.GetFullPath(txt);
      }
      catch (Exception)
      {
        return null;
      }
    }
    /// <summary>
    /// Case1 is chosen when the path belongs to a model already in the render view. Otherwise only
    /// an existing file with a case-insensitive .stl extension becomes Case2. Before setRenderView
    /// is called, only files qualify.
    /// </summary>
    private Union2<Model, string> parseModel(string txt)
    {
      string file = tryParseAbsolutePath(txt);
      if (file == null) return null;

      RenderView rp = renderView;
      if (rp != null)
      {
        Model model = rp.tryFindByPath(file);
        if (model != null) return new Union2<Model, string>.Case1(model);
      }

      if (Path.GetExtension(file).ToLowerInvariant() != ".stl") return null;
      if (!File.Exists(file)) return null;
      return new Union2<Model, string>.Case2(file);
    }
    /// <summary>
    /// Lazily yields one entry per line that parses, and the reader is disposed when enumeration
    /// ends.
    /// </summary>
    private IEnumerable<Union2<Model, string>> modelsFromText(string txt)
    {
      using (StringReader reader = new System.IO.StringReader(txt))
      {
        string line;
        while ((line = reader.ReadLine()) != null)
        {
          Union2<Model, string> model = parseModel(line);
          if (model != null) yield return model;
        }
      }
    }

    /// <summary>
    /// Returns a deferred query, so parseModel runs each time the result is enumerated, by Any in
    /// anyModelInClipboard or ToArray in EditPaste.
    /// </summary>
    private async Task<RenderViewClipboardData> modelsInClipboard()
    {
      try
      {
        RenderViewClipboardData data =
          (await ClipboardMonitor.getFiles()).
          Select(txt => parseModel(txt)). //converge to paths
          Where(u => u != null);
        return data;
      }
      catch (Exception e)
      {
        Logger.logWarning(e, "Unable to get clipboard");
      }
      // Reached only after a logged failure; the empty sequence makes anyModelInClipboard return
      // false.
      return Enumerable.Empty<Union2<Model, string>>();
    }
    private async Task<bool> anyModelInClipboard()
    {
      return (await modelsInClipboard()).Any();
    }

    public async void EditCopy()
    {
      if (!CanEditCopy) return;

      iSelectionController selectionController = IoC.Get<iSelectionController>();
      Model currentModel = selectionController.selectedModel;
      if (currentModel == null)
      {
        MessageBox.Show(MiscUtils.findWindow(owner), "No model is selected");
        return;
      }

      // Retries until the copy succeeds or the user answers No. Success also enables paste, since
      // the clipboard now holds a model path.
      while (true)
      {
        try
        {
          await ClipboardMonitor.setSingleFile(currentModel.fullPath);
          enablePaste(true);
        }
        catch (Exception e)
        {
          if (MessageBox.Show(MiscUtils.findWindow(owner), ExceptionHandler.errorMessage(e) + "\nRetry?",
            "Unable to copy", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) break;
          continue;
        }
        break;
      }
    }

    public async void EditPaste()
    {
      if (!CanEditPaste) return;

      // Materialized once so the owner receives a fixed array rather than the deferred query.
      Union2<Model, string>[] models = (await modelsInClipboard()).ToArray();
      // An undo step is recorded only when the owner reports that something was pasted.
      if (await owner.Paste(models, updateView: true))
      {
        UndoStack.push();
      }
    }
    /// <summary>
    /// Applies the same parsing as the clipboard to dropped paths, evaluated eagerly.
    /// </summary>
    internal Union2<Model, string>[] getDroppedModels(string[] paths)
    {
      return paths.
              Select(txt => parseModel(txt)). //converge to paths
              Where(u => u != null).
              ToArray();
    }

    public async void EditDuplicate()
    {
      // Duplicate is gated by the copy flag, so it needs a selected model.
      if (!CanEditCopy) return;

      iSelectionController selectionController = IoC.Get<iSelectionController>();
      Model currentModel = selectionController.selectedModel;
      if (currentModel == null)
      {
        MessageBox.Show(MiscUtils.findWindow(owner), "No model is selected");
        return;
      }

      await owner.Duplicate(currentModel);
      // Unlike paste, the undo step is pushed without any check once Duplicate completes.
      UndoStack.push();
    }

    private readonly MainWindowViewModel owner;
    private RenderView renderView;
  }
}
