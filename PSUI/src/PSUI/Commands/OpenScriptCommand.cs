/*
 * Command that asks for a script file in an open dialog and hands the chosen path to its
 * IScriptHolder; it can always run.
 */
using System;
using System.Windows.Input;
using Microsoft.Win32;
using PSUI.ViewModels;

namespace PSUI.Commands
{
    public class OpenScriptCommand : ICommand
    {
        IScriptHolder ScriptHolder;
        /// <summary>
        /// Forwarded to CommandManager.RequerySuggested, so WPF re-queries CanExecute on its own
        /// cycle.
        /// </summary>
        public event EventHandler CanExecuteChanged {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public OpenScriptCommand(IScriptHolder scriptHolder) {
            this.ScriptHolder = scriptHolder;
        }

        public bool CanExecute(object parameter) {
            return true;
        }

        public void Execute(object parameter) {
            var d = new OpenFileDialog();
            d.Filter = "Compiled Pascal Script|*.bin|Any|*";
            // ShowDialog returns a nullable bool; only an explicit true, a confirmed choice, opens
            // the file.
            if (d.ShowDialog() == true) {
                ScriptHolder.OpenScript(d.FileName);
            }
        }
    }
}
