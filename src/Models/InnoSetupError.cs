/*
 * The installer's exit codes that InstallConnectorWindows tells the user about, valued as Inno
 * Setup documents its setup exit codes.
 */
namespace Speckle.Manager.Models;

public enum InnoSetupError
{
  SetupFailedInitializeError = 1, // Setup failed to initialize
  OperationCancelled = 2, // the user cancelled before the installation started
  UnknownFatalError1 = 3, // a fatal error while preparing to move to the next installation phase
  UnknownFatalError2 = 4, // a fatal error during the actual installation process
  NoPermissionError = 5, // the installation was aborted, as it is when files cannot be written
  CannotInstallError = 7, // the Preparing to Install stage found that Setup cannot proceed
  StartupRestartNeededError = 8 // as 7, and the system needs to be restarted
}
