using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Serilog;
using Speckle.Core.Credentials;

namespace Speckle.Manager.Models;

public class AccountRefresher : IDisposable
{
  public bool RefreshInProgress { get; private set; }

  public AccountRefresher(ILogger logger) { }

  public Task<IEnumerable<Account>> GetAccounts() => Task.FromResult(AccountManager.GetAccounts());

  public void Cancel() { }

  public void Dispose() { }
}
