/*
 * Requests application shutdown, optionally recording a data folder to delete, which a later
 * caller retrieves once via TakeLocalDataDeletionRequest.
 */
using System;
using TeldeVia.WPF.Services.Contracts;

namespace TeldeVia.WPF.Services;

public sealed class WpfApplicationLifetimeService : IApplicationLifetimeService
{
	private string? _localDataRootToDelete;

	public void Shutdown() => System.Windows.Application.Current?.Shutdown();

	public void ShutdownAndDeleteLocalData(string dataRoot)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
		System.Threading.Interlocked.Exchange(ref _localDataRootToDelete, dataRoot);
		AppCloseTrigger.Record(AppCloseTrigger.DeleteAllData);
		System.Windows.Application.Current?.Shutdown();
	}

	/// <summary>
	/// Swapping in null hands the path out once; later calls return null until another request.
	/// </summary>
	public string? TakeLocalDataDeletionRequest() =>
		System.Threading.Interlocked.Exchange(ref _localDataRootToDelete, null);
}
