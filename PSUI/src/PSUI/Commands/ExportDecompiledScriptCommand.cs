/*
 * Exports the loaded script as Pascal source to a file the user picks. The command is enabled only
 * while the main view model's script view model holds both a script and its stream. On
 * confirmation, a Printer writes the whole program into a file-backed text output, and a toast
 * reports success or the exception's message.
 */
using System;
using System.Windows.Input;
using Microsoft.Win32;
using PascalScript;
using PascalScript.Printing;
using PSUI.Printing;
using PSUI.ViewModels;

namespace PSUI.Commands
{
    public class ExportDecompiledScriptCommand : ICommand
    {
        MainViewModel MainVm;
        /// <summary>
        /// Subscribers are forwarded to CommandManager.RequerySuggested, so WPF re-queries
        /// CanExecute itself and the command never raises the event.
        /// </summary>
        public event EventHandler CanExecuteChanged {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public ExportDecompiledScriptCommand(MainViewModel mainVm) {
            this.MainVm = mainVm;
        }

        public bool CanExecute(object parameter) {
            return (MainVm.ScriptViewModel?.Script != null) && (MainVm.ScriptViewModel?.ScriptStream != null);
        }

        public void Execute(object parameter) {
            var d = new SaveFileDialog();
            d.DefaultExt = ".pas";
            d.Filter = "Pascal Code|*.pas|Any|*";
            // ShowDialog returns a nullable bool, so a cancelled dialog or a null result exports
            // nothing.
            if (d.ShowDialog() == true) {
                try {
                    using (var o = new StreamTextOutput(d.FileName)) {
                        var printer = new Printer(o, MainVm.ScriptViewModel.Script);
                        printer.WriteProgram(PrintUtils.GetPrePrint(MainVm.ScriptViewModel, o));
                    }

                    // The success notice is only shown after the output file has been disposed.
                    MainVm.NotificationsSource.Show("Code exported.", ToastNotifications.NotificationType.Success);

                } catch (Exception e) {
                    // Errors from opening the file or printing are shown as an error toast rather
                    // than propagating to the UI.
                    MainVm.NotificationsSource.Show($"Failed to export code.\n{e.Message}", ToastNotifications.NotificationType.Error);
                }
            }
        }
    }
}
