/*
 * Fetches fresh accounts from AccountManager off the UI thread. Cancel stops the wait for them
 * (the awaiting caller gets an OperationCanceledException); it may be called after Dispose.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Speckle.Core.Credentials;

namespace Speckle.Manager.Models;

public class AccountRefresher : IDisposable
{
  private readonly ILogger _logger;
  private readonly CancellationTokenSource _cts = new();
  private bool _disposed;

  public bool RefreshInProgress { get; private set; }

  public AccountRefresher(ILogger logger)
  {
    _logger = logger;
  }

  public async Task<IEnumerable<Account>> GetAccounts()
  {
    RefreshInProgress = true;
    try
    {
      _logger.Debug("Refreshing accounts");
      var token = _cts.Token;
      var accounts = await Task.Run(AccountManager.GetAccounts, token).WaitAsync(token);
      token.ThrowIfCancellationRequested();
      return accounts;
    }
    finally
    {
      RefreshInProgress = false;
    }
  }

  public void Cancel()
  {
    if (!_disposed) _cts.Cancel();
  }

  public void Dispose()
  {
    _disposed = true;
    _cts.Dispose();
  }
}
