/*
 * A text editor whose content follows a bindable method view model. When a different view model is
 * set, the method is printed into a fresh output, and the result replaces the document. Code
 * folding is installed only when that output recorded folds. Each redraw first removes the
 * previous folding manager, so at most one is installed on the text area.
 */
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Folding;
using System.Windows;
using ICSharpCode.ILSpy.TextView;
using ICSharpCode.Decompiler;
using PSUI.ViewModels;
using PascalScript;
using PascalScript.Printing;
using PSUI.Printing;
using System.Linq;

namespace PSUI.Views
{
	/// <summary>
	/// MVVM-enabled version of SharpDevelop text editor(https://github.com/icsharpcode/SharpDevelop/blob/master/ICSharpCode.AvalonEdit/TextEditor.cs).
	/// </summary>
	public class MvvmTextEditor : TextEditor
	{
		/// <summary>
		/// Bound changes arrive here and are stored through the CLR setter, which does not call
		/// SetValue, so the update cannot loop back.
		/// </summary>
		public static DependencyProperty MethodViewModelProperty =
			DependencyProperty.Register("MethodViewModel",
				typeof(MethodViewModel),
				typeof(MvvmTextEditor),
				new PropertyMetadata((obj, args) => { ((MvvmTextEditor)obj).MethodViewModel = (MethodViewModel)args.NewValue; }));

		FoldingManager CurrentFoldingManager;

		MethodViewModel CurrentMethodViewModel;
		public MethodViewModel MethodViewModel
		{
			get
			{
				return this.CurrentMethodViewModel;
			}

			set
			{
				// Setting the same instance again skips re-printing.
				if (this.CurrentMethodViewModel != value)
				{
					this.CurrentMethodViewModel = value;

					DisplayMethodViewModel(value);
				}
			}
		}

		private void DisplayMethodViewModel(MethodViewModel vm)
		{
			// This runs before the null check, so clearing the view also drops the old folds.
			if (this.CurrentFoldingManager != null)
			{
				FoldingManager.Uninstall(this.CurrentFoldingManager);
				this.CurrentFoldingManager = null;
			}

			// No routine picked, as after another script is opened: the view is emptied.
			if (vm == null)
			{
				this.Document = null;
				return;
			}

			AvalonEditTextOutput output = new AvalonEditTextOutput();
           
			Printer printer = new Printer(output, vm.ScriptViewModel.Script);
			// The callback writes its failure notes into this same output, so they appear in the
			// displayed document.
			printer.WriteMethod(vm.Method, true, PrintUtils.GetPrePrint(vm.ScriptViewModel, output));
			this.Document = output.GetDocument();

			// With no folds, no manager is installed and the field stays null.
			if (output.Foldings.Count > 0)
			{
				this.CurrentFoldingManager = FoldingManager.Install(this.TextArea);
				// AvalonEdit expects new foldings sorted by start offset; -1 means no error
				// offset.
				this.CurrentFoldingManager.UpdateFoldings(output.Foldings.OrderBy(f => f.StartOffset), -1);
			}
		}
	}
}
