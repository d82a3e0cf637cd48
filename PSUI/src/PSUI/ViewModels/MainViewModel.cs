/*
 * Main window view model: it owns the open and export commands, a notification source and the
 * currently shown script. OpenScript reads a script from a file and replaces the shown
 * ScriptViewModel. It reports any failure as an error notice and returns false instead of
 * throwing.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Input;
using PascalScript;
using PSUI.Commands;
using ToastNotifications;

namespace PSUI.ViewModels
{
    public class MainViewModel : INotifyPropertyChanged, IScriptHolder
    {
        ScriptViewModel scriptViewModel;

        public MainViewModel() {
            OpenCommand = new OpenScriptCommand(this);
            ExportCommand = new ExportDecompiledScriptCommand(this);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public NotificationsSource NotificationsSource { get; } = new NotificationsSource();
        public ICommand OpenCommand { get; }
        public ICommand ExportCommand { get; }

        public ScriptViewModel ScriptViewModel {
            get { return scriptViewModel; }
            // Raising PropertyChanged lets bound views switch to the new script.
            private set {
                scriptViewModel = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ScriptViewModel)));
            }
        }

        /// <summary>
        /// The file stays open while its script is shown, since routines are disassembled from it
        /// when they are picked; the file opened before is closed.
        /// </summary>
        public bool OpenScript(string path) {
            FileStream stream = null;
            try {
                stream = new FileStream(path, FileMode.Open, FileAccess.Read);
                var script = Script.ReadScript(stream);
                // The old stream is disposed only after the new script has been read, so a failed
                // open leaves the shown script and its stream usable.
                ScriptViewModel?.ScriptStream.Dispose();
                ScriptViewModel = new ScriptViewModel(script, stream);
                return true;
            } catch (Exception e) {
                // On failure the new stream is closed here if it was opened; on success it is
                // handed to the new ScriptViewModel instead.
                stream?.Dispose();
                NotificationsSource.Show($"Failed to open script.\n{e.Message}", NotificationType.Error);
                return false;
            }
        }
    }
}
