/*
 * Starts the program and wraps a CommandTarget that does the real work. Main first checks for full
 * trust by demanding an unrestricted permission set. If that passes, it makes sure a WPF
 * Application object exists, builds a manager with no window manager, runs it and disposes it once
 * Run returns. Service lookups and disposal on the manager are forwarded to the wrapped
 * CommandTarget.
 */
using System;
using System.ComponentModel.Design;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Permissions;
using System.Windows.Forms;
using Reflector;

namespace Reflector {
    public class ApplicationManager : IDisposable, IServiceProvider {
        private Reflector.Common.CommandTarget target;

        public ApplicationManager(IWindowManager windowManager) {
            this.CreateInstance(windowManager, false);
        }

        /// <summary>
        /// embedded goes straight to the CommandTarget; the one-argument constructor passes false.
        /// </summary>
        public ApplicationManager(IWindowManager windowManager, bool embedded) {
            this.CreateInstance(windowManager, embedded);
        }

        private void CreateInstance(IWindowManager windowManager, bool embedded) {
            this.target = new Reflector.Common.CommandTarget(windowManager, embedded);
        }

        public void Dispose() {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path does work, and the target is disposed only if it implements
        /// IDisposable.
        /// </summary>
        public virtual void Dispose(bool disposing) {
            if (disposing) {
                IDisposable disposable = this.target as IDisposable;
                if (disposable != null) {
                    disposable.Dispose();
                }
            }
        }

        public object GetService(Type serviceType) {
            return this.target.GetService(serviceType);
        }

        /// <summary>
        /// Constructing an App registers it as Application.Current, so an application object that
        /// already exists is reused rather than replaced.
        /// </summary>
        private static void EnsureWpfApplication() {
            if (System.Windows.Application.Current == null) {
                new App();
            }
        }

        [STAThread]
        private static void Main() {
            ApplicationManager manager = null;
            try {
                if (HasFullTrust()) {
                    EnsureWpfApplication();
                    using (manager = new ApplicationManager(null)) {
                        manager.Run();
                    }
                } else {
                    // A failed trust demand is reported with the assembly's file path as the
                    // caption, and the program then exits without running.
                    MessageBox.Show("You cannot launch this application from a network share. Please try running it from a local directory.", typeof(ApplicationManager).Assembly.Location, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }
            catch (Exception exception) {
                // Any exception from startup or Run is shown as its full text in a message box.
                MessageBox.Show(exception.ToString());
            }
        }

        private static bool HasFullTrust() {
            try {
                // Demand throws SecurityException when the required permissions are not all
                // granted; reaching the return below means full trust.
                new PermissionSet(PermissionState.Unrestricted).Demand();
            }
            catch (SecurityException) {
                return false;
            }
            return true;
        }

        public void Run() {
            // Main disposes the manager only after this call returns.
            if (this.target!=null) {
                this.target.Run();
            }
        }
    }
}
