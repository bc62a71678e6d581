namespace TeldeVia.DataCollection.Storage.Netapp;

/// <summary>A warning met during a NetApp scan; DisplayToUser decides whether it reaches the scan message.</summary>
internal sealed class NetAppCollectorWarning
{
    public NetAppErrorCategory Category { get; init; }
    public string Message { get; init; } = string.Empty;
    public bool DisplayToUser { get; init; } = true;
}

/// <summary>The error that ended a NetApp scan.</summary>
internal sealed class NetAppCollectorError
{
    public NetAppErrorCategory Category { get; init; }
    public string Message { get; init; } = string.Empty;
}

/// <summary>A cluster node as one API family (Source "Rest" or "Zapi") or both ("Both") reported it.</summary>
internal sealed class NetAppNodeInfo
{
    public string? Name { get; set; }
    public string? Uuid { get; set; }
    public string? SerialNumber { get; set; }
    public string? Version { get; set; }
    public string? Source { get; set; }
}

/// <summary>An optional sub-resource family the cluster does not serve.</summary>
internal sealed record NetAppUnsupportedSubresource(string Family, string Message);

/// <summary>
/// What one NetApp scan learned about the cluster's identity and coverage, and the warnings and
/// fatal error it met; read for the scan message and netapp_diagnosis.json.
/// </summary>
internal sealed class NetAppScanState
{
    private readonly object _gate = new();
    private readonly List<NetAppNodeInfo> _nodes = [];
    private readonly List<NetAppCollectorWarning> _warnings = [];
    private readonly List<NetAppUnsupportedSubresource> _unsupported = [];

    /// <summary>Something answered as ONTAP (a ZAPI version answer or node records).</summary>
    public bool OntapIdentified { get; private set; }

    /// <summary>Cluster nodes were read, so the target is known to be the cluster.</summary>
    public bool ClusterIdentityConfirmed { get; private set; }

    public bool ZapiCoverageSkipped { get; private set; }

    public NetAppCollectorError? FatalError { get; private set; }

    public IReadOnlyList<NetAppNodeInfo> Nodes { get { lock (_gate) return _nodes.ToList(); } }

    public IReadOnlyList<NetAppCollectorWarning> Warnings { get { lock (_gate) return _warnings.ToList(); } }

    public IReadOnlyList<NetAppUnsupportedSubresource> UnsupportedSubresources { get { lock (_gate) return _unsupported.ToList(); } }

    public bool HasUserVisibleWarnings { get { lock (_gate) return _warnings.Any(w => w.DisplayToUser); } }

    public void AddWarning(NetAppCollectorWarning warning)
    {
        lock (_gate) _warnings.Add(warning);
    }

    public void MarkZapiCoverageSkipped() => ZapiCoverageSkipped = true;

    public void RecordWeakIdentity() => OntapIdentified = true;

    public void RecordUnsupportedSubresource(string family, string message)
    {
        lock (_gate) _unsupported.Add(new NetAppUnsupportedSubresource(family, message));
    }

    /// <summary>Adds the nodes one API family read; a node the other family already gave becomes "Both".</summary>
    public void RecordClusterNodes(IEnumerable<NetAppNodeInfo> nodes)
    {
        lock (_gate)
        {
            foreach (var node in nodes)
            {
                var known = _nodes.FirstOrDefault(n =>
                    (!string.IsNullOrEmpty(node.Uuid) && string.Equals(n.Uuid, node.Uuid, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(node.Name) && string.Equals(n.Name, node.Name, StringComparison.OrdinalIgnoreCase)));
                if (known is null)
                {
                    _nodes.Add(node);
                    continue;
                }
                if (!string.Equals(known.Source, node.Source, StringComparison.OrdinalIgnoreCase))
                {
                    known.Source = "Both";
                }
                known.Uuid ??= node.Uuid;
                known.SerialNumber ??= node.SerialNumber;
                known.Version ??= node.Version;
            }
            if (_nodes.Count > 0)
            {
                OntapIdentified = ClusterIdentityConfirmed = true;
            }
        }
    }

    /// <summary>
    /// Records the error that ends the scan. Once the cluster identity is confirmed, an error other
    /// than cancellation or a local storage failure is kept as a user-visible warning instead and
    /// true is returned: the data collected so far stands.
    /// </summary>
    public bool SetFatal(NetAppCollectorError error)
    {
        if (ClusterIdentityConfirmed && error.Category is not (NetAppErrorCategory.Cancellation or NetAppErrorCategory.LocalIo))
        {
            AddWarning(new NetAppCollectorWarning { Category = error.Category, Message = error.Message, DisplayToUser = true });
            return true;
        }
        FatalError = error;
        return false;
    }

    /// <summary>The given message followed by the user-visible warnings, one a line; null when there is neither.</summary>
    public string? RenderScanMessage(string? message)
    {
        var lines = Warnings.Where(w => w.DisplayToUser).Select(w => w.Message).Distinct().ToList();
        if (!string.IsNullOrWhiteSpace(message))
        {
            lines.Insert(0, message);
        }
        return lines.Count == 0 ? null : string.Join(Environment.NewLine, lines);
    }
}
