namespace Peldedex.Core.RemotePortal
{
	using System.Text.Json.Serialization;

	/// <summary>Static web-normalized power-plan state.</summary>
	/// <param name="PowerPlan">Current power plan name.</param>
	public sealed record RemotePortalPerformanceStaticSnapshot(
		[property: JsonPropertyName("PowerPlan")]
		string PowerPlan);

	/// <summary>One bounded native performance sample for the WAN Portal web dashboard.</summary>
	public sealed record RemotePortalPerformanceSystemSnapshot
	{
		/// <summary>Total CPU utilization across all logical processors, or <see langword="null" /> when unavailable.</summary>
		[JsonPropertyName("TotalCpuPct")]
		public double? TotalCpuPct
		{
			// Null means the sample could not be taken, which is different from an idle 0; keep it
			// nullable so the dashboard can tell the two apart.
			get;
			// Init-only keeps the sample fixed once it is built, and System.Text.Json can still
			// fill it in during deserialization.
			init;
		}

		/// <summary>Hottest logical-processor utilization, or <see langword="null" /> when unavailable.</summary>
		[JsonPropertyName("HottestCorePct")]
		public double? HottestCorePct
		{
			get;
			init;
		}

		/// <summary>Current base processor frequency in MHz, or <see langword="null" /> when unavailable.</summary>
		[JsonPropertyName("FrequencyMHz")]
		public int? FrequencyMHz
		{
			// Whole megahertz only, so any fraction is lost before the value reaches this
			// property.
			get;
			init;
		}

		/// <summary>Used physical-memory percentage, or <see langword="null" /> when unavailable.</summary>
		[JsonPropertyName("MemoryUsedPct")]
		public double? MemoryUsedPct
		{
			get;
			init;
		}

		/// <summary>Approximately available physical memory in MB, or <see langword="null" /> when unavailable.</summary>
		[JsonPropertyName("MemoryAvailableMB")]
		public double? MemoryAvailableMB
		{
			get;
			init;
		}

		/// <summary>Windows logical-disk readiness and normalized latency.</summary>
		[JsonPropertyName("Disk")]
		public required RemotePortalPerformanceDiskSnapshot Disk
		{
			// Because the property is required, System.Text.Json rejects a payload without "Disk",
			// and object initializers must set it.
			get;
			init;
		}

		/// <summary>WAN-relevant physical-adapter throughput.</summary>
		[JsonPropertyName("Network")]
		public required RemotePortalPerformanceNetworkSnapshot Network
		{
			// Required like Disk, so a missing "Network" object fails deserialization rather than
			// leaving it null.
			get;
			init;
		}
	}

	/// <summary>Bounded Windows logical-disk performance values.</summary>
	/// <param name="QueueLength">Current aggregate disk queue length, or <see langword="null" /> when unavailable.</param>
	/// <param name="LatencyMs">Worst read/write latency in milliseconds, or <see langword="null" /> when unavailable.</param>
	public sealed record RemotePortalPerformanceDiskSnapshot(
		[property: JsonPropertyName("QueueLength")]
		double? QueueLength,
		[property: JsonPropertyName("LatencyMs")]
		double? LatencyMs);

	/// <summary>Physical-network throughput sample.</summary>
	/// <param name="TotalMBps">Combined approximate inbound and outbound physical megabytes per second, or <see langword="null" /> when unavailable.</param>
	public sealed record RemotePortalPerformanceNetworkSnapshot(
		[property: JsonPropertyName("TotalMBps")]
		double? TotalMBps);
}
