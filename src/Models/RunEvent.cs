/*
 * One flat class holds every field any batch event may carry: per-file paths and progress, failure
 * details, and the run totals. A field that a given JSON object omits keeps its default value.
 */
using System.Collections.Generic;

namespace EasyVideoCompressor.Models;

/// <summary>一次批处理事件，由CLI输出的JSON对象映射而来。</summary>
public class RunEvent
{
    public string Event { get; set; }
    public int Id { get; set; }
    public string Input { get; set; }
    public string Output { get; set; }
    public string Cover { get; set; }
    public long Bytes { get; set; }
    public double Fraction { get; set; }
    public double Speed { get; set; }
    /// <summary>剩余秒数。</summary>
    public double? EtaSeconds { get; set; }
    public double? Overall { get; set; }

    public string Reason { get; set; }
    public string Code { get; set; }
    public string Message { get; set; }
    public string Mode { get; set; }
    public string Encoder { get; set; }

    public int Ok { get; set; }
    public int Failed { get; set; }
    public int Skipped { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can iterate it even when the JSON has no notes.
    /// </summary>
    public List<string> Notes { get; set; } = [];
}
