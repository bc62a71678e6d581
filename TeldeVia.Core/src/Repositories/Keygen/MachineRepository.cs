/*
 * Keeps the licence service's machine record in a JSON file under the private data folder.
 * GetMachineAsync returns the saved record when the file exists. Otherwise it builds a record from
 * this machine's identifier, host name, OS description, core count and local IPv4 address, saves
 * it through SaveMachineAsync and returns it. Reads and writes both go through JsonRepository.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Helpers.Keygen;
using TeldeVia.Core.Models.Keygen;
using TeldeVia.Core.Networking;

namespace TeldeVia.Core.Repositories.Keygen;

/// <summary>
/// Keeps the machine record that the licence service registers, in Private/Machine.json; the
/// first read describes this machine and saves it.
/// </summary>
public class MachineRepository(ILogger<MachineRepository> logger, JsonRepository jsonRepository) : IMachineRepository
{
    private readonly string _machineFilePath = Path.Combine(ApplicationPaths.PrivatePath, "Machine.json");

    public async Task<Machine> GetMachineAsync()
    {
        // Once the file exists its saved values are returned as they are, so a later change of
        // host name or IP is not picked up here.
        if (File.Exists(_machineFilePath))
        {
            return await jsonRepository.GetModelAsync<Machine>(_machineFilePath).ConfigureAwait(false);
        }

        var machine = new Machine
        {
            Fingerprint = UniqueMachineId.GetMachineGuid().ToString(),
            Hostname = Environment.MachineName,
            Name = Environment.MachineName,
            Platform = RuntimeInformation.OSDescription,
            Cores = Environment.ProcessorCount,
            Ip = IpHelper.GetLocalIPv4().ToString(),
            Created = DateTime.Now,
            Updated = DateTime.Now
        };
        // The record is saved before it is returned, so every later call reads the same
        // fingerprint instead of building a new record.
        await SaveMachineAsync(machine).ConfigureAwait(false);
        logger.LogInformation("New Machine.json file created");
        return machine;
    }

    public Task SaveMachineAsync(Machine machine) => jsonRepository.SaveModelAsync(_machineFilePath, machine);
}
