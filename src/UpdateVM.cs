using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;

namespace MitaLia
{
    /// <summary>
    /// Data context of the update lists: holds the rows' install-now command, which installs one
    /// row's update in the overlay it was given.
    /// </summary>
    class UpdateVM
    {
        private readonly ContentControl _overlay;

        /// <summary>
        /// Raised when an install started from a row has finished.
        /// </summary>
        public event EventHandler Changed;

        public UpdateVM(ContentControl overlay)
        {
            _overlay = overlay;
            InstallNowCommand = new InstallCommand(this);
        }

        /// <summary>
        /// Run with an UpdateItemVM row.
        /// </summary>
        public ICommand InstallNowCommand { get; private set; }

        private void InstallNow(UpdateItemVM row)
        {
            var installUpdates = new InstallUpdates();
            installUpdates.InstallFinished += (sender, e) => Changed?.Invoke(this, EventArgs.Empty);
            _overlay.Content = installUpdates;
            installUpdates.Start(new List<Update> { row.Update });
        }

        private class InstallCommand : ICommand
        {
            private readonly UpdateVM _owner;

            public InstallCommand(UpdateVM owner)
            {
                _owner = owner;
            }

            public event EventHandler CanExecuteChanged
            {
                add { CommandManager.RequerySuggested += value; }
                remove { CommandManager.RequerySuggested -= value; }
            }

            public bool CanExecute(object parameter)
            {
                return parameter is UpdateItemVM;
            }

            public void Execute(object parameter)
            {
                _owner.InstallNow((UpdateItemVM)parameter);
            }
        }
    }
}
