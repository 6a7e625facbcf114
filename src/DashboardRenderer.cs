/*
 * Builds the HTML for an admin dashboard's status panels: logging, the overflow buffer, loop
 * detection, automatic object update rules, the queue header, a tool bar and automatic state
 * transitions. Each panel method reads a QueueStatusCache.QueueStatusData snapshot, and some also
 * read the Configuration. The optional panels return an empty string when there is nothing to show
 * or when rendering throws, so the caller can join them without checks. Buttons are
 * DashboardDomainCommandEx objects serialized with DashboardHelper.ToXmlString. Their
 * DomainCommandID strings, some with a pipe-separated key, guid or hour count, identify the action
 * a click requests. Most free text is run through SecurityElement.Escape before it enters markup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using MFiles.VAF.Configuration.Domain.Dashboards;
using MFiles.VAF.Extensions.Dashboards;
using MFilesAPI;

namespace ConsultingPropertyCalculator
{
  /// <summary>
  /// A static class with no state between calls apart from the logger. Every method takes its
  /// inputs as arguments, or reads them from StatusReporter or the NLog configuration, and returns
  /// a markup string.
  /// </summary>
  internal static class DashboardRenderer
  {
    /// <summary>
    /// Used only in the catch blocks to record why a panel was left out. The null-conditional calls
    /// let rendering go on even if no logger was obtained.
    /// </summary>
    private static readonly MFiles.VAF.Configuration.Logging.ILogger Logger = PcLog.GetLogger(typeof(DashboardRenderer));

    /// <summary>
    /// Denominator for the displayed fill percentage, and the figure quoted in the full and
    /// near-cap messages. In this class it is used only for display.
    /// </summary>
    private const int OverflowHardCap = 100000;
    /// <summary>
    /// While the buffer is not reported full, a buffered total at or above this turns the card
    /// orange and adds the approaching-cap warning. 80,000 of 100,000 is 80%.
    /// </summary>
    private const int OverflowWarningThreshold = 80000;

    #region Helpers

    /// <summary>
    /// Creates a dashboard command button with the common button styling.
    /// </summary>
    private static DashboardDomainCommandEx CreateCommandButton(string commandId, string title, string padding, string fontSize, string background, string borderRadius)
    {
      // Tooltips and margin styles differ per caller, so callers add them after this returns; only
      // the shared look is set here.
      var button = new DashboardDomainCommandEx
      {
        DomainCommandID = commandId,
        Title = title
      };
      button.Styles.Add("padding", padding);
      button.Styles.Add("font-size", fontSize);
      button.Styles.Add("background", background);
      button.Styles.Add("color", "#fff");
      button.Styles.Add("border", "none");
      button.Styles.Add("border-radius", borderRadius);
      button.Styles.Add("cursor", "pointer");
      return button;
    }

    #endregion

    #region Logging and general status

    /// <summary>
    /// Returns a banner only when NLog has no target that looks like a real sink. Otherwise it
    /// returns an empty string, so the caller can append the result unconditionally.
    /// </summary>
    public static string GetLoggingWarningHtml()
    {
      try
      {
        NLog.Config.LoggingConfiguration configuration = NLog.LogManager.Configuration;
        bool hasActiveTarget = false;
        if (configuration != null && configuration.AllTargets != null)
        {
          foreach (NLog.Targets.Target target in configuration.AllTargets)
          {
            // A target counts as active when its type is not NullTarget, it has a name, and that
            // name is not "BlackHole". One match is enough, hence the break. An unnamed target is
            // ignored wherever it writes.
            if (target.GetType().Name != "NullTarget" && !string.IsNullOrEmpty(target.Name) && target.Name != "BlackHole")
            {
              hasActiveTarget = true;
              break;
            }
          }
        }

        if (hasActiveTarget)
          return "";

        return "\r\n<div style='max-width:900px;display:flex;align-items:center;gap:12px;padding:12px 16px;background:linear-gradient(135deg,#fff8e1 0%,#ffecb3 100%);border-radius:8px;margin-bottom:12px;margin-left:8px;border:1px solid #ffc107;border-left:4px solid #ff9800;'>\r\n    <span style='font-size:24px;'>⚠\uFE0F</span>\r\n    <div>\r\n        <strong style='color:#e65100;font-size:14px;'>Logging is not enabled</strong>\r\n        <div style='color:#795548;font-size:12px;margin-top:2px;'>\r\n            Enable logging: <strong>Configuration → Logging → Add target</strong>\r\n        </div>\r\n    </div>\r\n</div>";
      }
      catch
      {
        // Any failure while reading the NLog configuration hides the banner instead of breaking
        // the dashboard.
        return "";
      }
    }

    /// <summary>
    /// Returns (accent colour, background colour, label). Issues outrank queue length: issues with
    /// 500 queued still give "Warning". Without issues, 51 queued gives "Busy" and exactly 50 gives
    /// "OK".
    /// </summary>
    public static (string, string, string) GetStatusColors(bool hasIssues, int queueLength)
    {
      if (hasIssues)
        return ("#c0392b", "#fadbd8", "Warning");
      if (queueLength > 50)
        return ("#d68910", "#fef9e7", "Busy");
      return ("#27ae60", "#eafaf1", "OK");
    }

    /// <summary>
    /// A negative age, from a timestamp slightly in the future, is also under one minute and prints
    /// "just now". Example: 125 minutes gives TotalHours 2.08, truncated to 2, and 125 % 60 = 5, so
    /// the text is "2h 5min ago".
    /// </summary>
    public static string FormatTimeAgo(TimeSpan age)
    {
      if (age.TotalMinutes < 1d)
        return "just now";
      if (age.TotalMinutes < 60d)
        return string.Format("{0} min ago", (int)age.TotalMinutes);
      return string.Format("{0}h {1}min ago", (int)age.TotalHours, (int)(age.TotalMinutes % 60d));
    }

    #endregion

    #region Overflow buffer

    /// <summary>
    /// Renders the overflow buffer card from the snapshot's segment and item counts.
    /// </summary>
    public static string GetOverflowStatusHtml(QueueStatusCache.QueueStatusData data)
    {
      try
      {
        int freshSegments = data.OverflowFreshSegments;
        int retrySegments = data.OverflowRetrySegments;
        int freshCount = data.OverflowFreshCount;
        int retryCount = data.OverflowRetryCount;
        // Fresh and retry items both count toward the cap.
        int totalBuffered = freshCount + retryCount;
        bool paused = data.OverflowPaused;
        bool full = data.OverflowFull;
        // Full takes precedence over near-cap, so at most one of the two warnings is shown.
        bool nearCap = !full && totalBuffered >= OverflowWarningThreshold;

        // With no segments in either queue and draining not paused, nothing is shown. A paused but
        // empty buffer still renders, so its Resume button stays reachable.
        if (freshSegments == 0 && retrySegments == 0 && !paused)
          return "";

        // Multiplying by 100L makes the product a long before the division. 85,000 buffered gives
        // 85. Integer division truncates, so 79,999 gives 79.
        int percent = (int)(totalBuffered * 100L / OverflowHardCap);
        // Red when full, orange when near the cap, purple otherwise.
        string accentColor = full ? "#c0392b" : nearCap ? "#e67e22" : "#6f42c1";
        string warningHtml = "";
        if (full)
        {
          warningHtml = string.Format("<div style='margin-top:8px;padding:8px 10px;background:#fdecea;border:1px solid #f5c6cb;border-radius:4px;color:#c0392b;font-size:12px;font-weight:600;'>\r\n                🛑 Buffer full ({0:N0} / {1:N0}, {2}%) — new property-calculation updates are being blocked or dropped until the backlog drains.</div>", totalBuffered, OverflowHardCap, percent);
        }
        else if (nearCap)
        {
          warningHtml = string.Format("<div style='margin-top:8px;padding:8px 10px;background:#fff4e5;border:1px solid #ffe0b2;border-radius:4px;color:#b9600f;font-size:12px;font-weight:600;'>\r\n                ⚠\uFE0F Approaching hard cap ({0:N0} / {1:N0}, {2}%) — reduce inflow or let the backlog drain.</div>", totalBuffered, OverflowHardCap, percent);
        }

        // One button acts as a toggle. While paused it sends __ResumeOverflow on green; otherwise
        // it sends __PauseOverflow on orange.
        DashboardDomainCommandEx toggleButton = CreateCommandButton(
          paused ? "__ResumeOverflow" : "__PauseOverflow",
          paused ? "▶\uFE0F Resume" : "⏸\uFE0F Pause",
          "4px 12px", "12px", paused ? "#27ae60" : "#f39c12", "3px");
        toggleButton.Attributes.Add("title", paused ? "Resume draining the overflow buffer" : "Pause draining the overflow buffer");

        string stateHtml = paused
          ? "<span style='color:#c0392b;font-weight:600;'>⏸\uFE0F Paused</span>"
          : "<span style='color:#27ae60;font-weight:600;'>▶\uFE0F Draining</span>";

        // Placeholders: {0} is the accent border, {1} the state badge, {2}-{4} the counts with
        // group separators, {5}-{6} the segment counts, {7} the optional warning and {8} the
        // serialized toggle button.
        return string.Format("\r\n<div style='max-width:900px;margin:8px;padding:12px 16px;background:#f8f9fa;border:1px solid #dee2e6;border-left:4px solid {0};border-radius:8px;'>\r\n    <div style='display:flex;align-items:center;justify-content:space-between;gap:12px;'>\r\n        <div>\r\n            <strong style='font-size:14px;color:#3c3c3c;'>Overflow Buffer</strong>\r\n            <span style='margin-left:10px;'>{1}</span>\r\n            <div style='color:#666;font-size:12px;margin-top:4px;'>\r\n                {2:N0} object(s) buffered &#160;·&#160; {3:N0} fresh + {4:N0} retry\r\n            </div>\r\n            <div style='color:#888;font-size:11px;margin-top:2px;'>\r\n                {5} fresh + {6} retry segment(s)\r\n            </div>\r\n            {7}\r\n        </div>\r\n        <div>{8}</div>\r\n    </div>\r\n</div>",
          accentColor, stateHtml, totalBuffered, freshCount, retryCount, freshSegments, retrySegments, warningHtml, DashboardHelper.ToXmlString(toggleButton, false));
      }
      catch (Exception ex)
      {
        // Only the exception message is logged; the card is then omitted.
        Logger?.Warn($"Failed to get overflow status: {ex.Message}");
        return "";
      }
    }

    #endregion

    #region Loop detection

    /// <summary>
    /// Null-safe on data and on both lists. It returns empty unless at least one runtime flag or
    /// configuration finding exists. Once the card renders, the Details button is always included.
    /// </summary>
    public static string GetLoopStatusHtml(QueueStatusCache.QueueStatusData data)
    {
      try
      {
        int flagCount = data?.LoopFlags?.Count ?? 0;
        int findingCount = data?.LoopFindings?.Count ?? 0;
        if (flagCount == 0 && findingCount == 0)
          return "";

        var content = new StringBuilder();
        if (flagCount > 0)
        {
          // A single button clears every flag at once; this card has no per-object clear.
          DashboardDomainCommandEx clearButton = CreateCommandButton("__ClearAllLoopFlags", "Clear all", "2px 8px", "11px", "#e74c3c", "3px");
          clearButton.Attributes.Add("title", "Clear every flagged object - re-enables related-object cascades for all of them");
          content.Append(string.Format("\r\n    <div style='display:flex;align-items:center;gap:10px;margin-bottom:6px;font-size:13px;color:#c0392b;'>\r\n        <span>🔁 <b>{0}</b> looping object(s) flagged</span>\r\n        {1}\r\n    </div>", flagCount, DashboardHelper.ToXmlString(clearButton, false)));
        }

        if (findingCount > 0)
        {
          // findingCount > 0 guarantees that LoopFindings is non-null here. The breakdown text,
          // such as " (2 HIGH, 1 INFO)", comes from DescribeSeverities.
          content.Append(string.Format("\r\n    <div style='margin-bottom:6px;font-size:13px;color:#8a6d00;'>⚠\uFE0F Configuration forms <b>{0}</b> possible update loop(s){1}</div>", findingCount, DescribeSeverities(data.LoopFindings)));
        }

        DashboardDomainCommandEx detailsButton = CreateCommandButton("__ShowLoopDetails", "Details", "4px 12px", "12px", "#3498db", "4px");
        detailsButton.Attributes.Add("title", "Open the full loop detection report in a separate window");

        return string.Format("\r\n<div style='max-width:900px;background:#fff;border:1px solid #dee2e6;border-radius:8px;margin-bottom:12px;margin-left:8px;padding:12px;'>\r\n    <div style='font-weight:600;color:#2c3e50;margin-bottom:8px;font-size:14px;'>🔁 Loop Detection</div>\r\n    {0}\r\n    <div style='margin-top:4px;'>{1}</div>\r\n</div>", content, DashboardHelper.ToXmlString(detailsButton, false));
      }
      catch (Exception ex)
      {
        Logger?.Warn($"Failed to get loop status: {ex.Message}");
        return "";
      }
    }

    /// <summary>
    /// Produces a complete standalone HTML document, with its own charset and title, for the
    /// separate Details window. Null data yields both sections in their empty-state form.
    /// Exceptions from the section builders reach the caller.
    /// </summary>
    public static string GetLoopDetailsPopupHtml(QueueStatusCache.QueueStatusData data)
    {
      string flagsHtml = BuildLoopFlagsSectionHtml(data?.LoopFlags);
      string findingsHtml = BuildLoopFindingsSectionHtml(data?.LoopFindings);
      return "<!DOCTYPE html>\r\n<html>\r\n<head><meta charset='utf-8'><title>Loop Detection</title></head>\r\n<body style='font-family:Segoe UI,Tahoma,sans-serif;color:#2c3e50;padding:16px;background:#fff;'>\r\n    <div style='font-weight:600;font-size:16px;margin-bottom:12px;'>🔁 Loop Detection - full report</div>\r\n    " + flagsHtml + "\r\n    " + findingsHtml + "\r\n</body>\r\n</html>";
    }

    /// <summary>
    /// Counts only High, Medium and Info; findings with any other severity value are not counted.
    /// The result begins with a space so it can follow the finding count directly.
    /// </summary>
    private static string DescribeSeverities(List<LoopFinding> findings)
    {
      if (findings == null || findings.Count == 0)
        return "";

      int highCount = findings.Count(f => f.Severity == LoopSeverity.High);
      int mediumCount = findings.Count(f => f.Severity == LoopSeverity.Medium);
      int infoCount = findings.Count(f => f.Severity == LoopSeverity.Info);

      var parts = new List<string>();
      if (highCount > 0)
        parts.Add(string.Format("{0} HIGH", highCount));
      if (mediumCount > 0)
        parts.Add(string.Format("{0} MEDIUM", mediumCount));
      if (infoCount > 0)
        parts.Add(string.Format("{0} INFO", infoCount));

      // parts can be empty even for a non-empty list when no finding has one of the three counted
      // severities.
      if (parts.Count <= 0)
        return "";
      return " (" + string.Join(", ", parts) + ")";
    }

    /// <summary>
    /// Rows are ordered newest detection first. Times are converted to local time and use the
    /// general short date/time pattern.
    /// </summary>
    private static string BuildLoopFlagsSectionHtml(List<LoopFlag> flags)
    {
      string header = "<div style='font-weight:600;color:#3c3c3c;font-size:13px;margin-bottom:6px;'>Flagged objects (runtime)</div>";
      if (flags == null || flags.Count == 0)
        return header + "<div style='color:#888;font-size:12px;margin-bottom:12px;'>No looping objects detected.</div>";

      var rows = new StringBuilder();
      foreach (LoopFlag flag in flags.OrderByDescending(f => f.DetectedUtc))
      {
        // Source and Reason are mapped from null to "" first, because SecurityElement.Escape
        // returns null for null input.
        rows.Append(string.Format("\r\n                <tr style='border-bottom:1px solid #eee;'>\r\n                    <td style='padding:6px 8px;'>({0}, {1})</td>\r\n                    <td style='padding:6px 8px;font-size:11px;'>{2:g}</td>\r\n                    <td style='padding:6px 8px;font-size:11px;'>{3}</td>\r\n                    <td style='padding:6px 8px;font-size:11px;'>{4}</td>\r\n                </tr>",
          flag.ObjectTypeId, flag.ObjectId, flag.DetectedUtc.ToLocalTime(), SecurityElement.Escape(flag.Source ?? ""), SecurityElement.Escape(flag.Reason ?? "")));
      }

      return header + string.Format("\r\n    <table style='width:100%;border-collapse:collapse;font-size:13px;margin-bottom:12px;'>\r\n        <thead>\r\n            <tr style='border-bottom:2px solid #dee2e6;'>\r\n                <th style='padding:6px 8px;text-align:left;width:110px;'>Object (type, id)</th>\r\n                <th style='padding:6px 8px;text-align:left;width:140px;'>Detected</th>\r\n                <th style='padding:6px 8px;text-align:left;width:100px;'>Source</th>\r\n                <th style='padding:6px 8px;text-align:left;'>Reason</th>\r\n            </tr>\r\n        </thead>\r\n        <tbody>\r\n            {0}\r\n        </tbody>\r\n    </table>", rows);
    }

    /// <summary>
    /// Findings are sorted by descending Severity enum value. Each one becomes a block with a left
    /// border in its badge colour.
    /// </summary>
    private static string BuildLoopFindingsSectionHtml(List<LoopFinding> findings)
    {
      string header = "<div style='font-weight:600;color:#3c3c3c;font-size:13px;margin-bottom:6px;'>Potential loops (configuration analysis)</div>";
      if (findings == null || findings.Count == 0)
        return header + "<div style='color:#888;font-size:12px;'>No potential update loops in the configuration.</div>";

      var items = new StringBuilder();
      foreach (LoopFinding finding in findings.OrderByDescending(f => f.Severity))
      {
        var badge = GetSeverityBadge(finding.Severity);
        string badgeColor = badge.Item1;
        string badgeText = badge.Item2;
        // A null GroupPath becomes an empty path. Segments are joined with arrows, so ["A","B"]
        // gives "A → B", and the result is escaped.
        string groupPath = SecurityElement.Escape(string.Join(" → ", finding.GroupPath ?? Array.Empty<string>()));
        // A missing or empty rule-name list shows a grey dash. The dash is fixed markup, so it is
        // not escaped.
        string ruleNames = finding.RuleNames != null && finding.RuleNames.Count > 0
          ? SecurityElement.Escape(string.Join(", ", finding.RuleNames))
          : "<span style='color:#999;'>—</span>";
        string explanation = SecurityElement.Escape(finding.Explanation ?? "");

        items.Append("\r\n    <div style='padding:8px 10px;border:1px solid #eee;border-left:4px solid " + badgeColor + ";border-radius:4px;margin-bottom:6px;'>\r\n        <span style='background:" + badgeColor + ";color:#fff;font-size:10px;font-weight:600;padding:2px 6px;border-radius:3px;'>" + badgeText + "</span>\r\n        <span style='margin-left:8px;font-weight:500;font-size:12px;color:#2c3e50;'>" + groupPath + "</span>\r\n        <div style='color:#888;font-size:11px;margin-top:2px;'>Rule(s): " + ruleNames + "</div>\r\n        <div style='color:#555;font-size:11px;margin-top:2px;'>" + explanation + "</div>\r\n    </div>");
      }

      return header + items.ToString();
    }

    /// <summary>
    /// Returns (colour, label). Any severity other than High or Medium, including values outside
    /// the enum, shows as INFO.
    /// </summary>
    private static (string, string) GetSeverityBadge(LoopSeverity severity)
    {
      switch (severity)
      {
        case LoopSeverity.High:
          return ("#e74c3c", "HIGH");
        case LoopSeverity.Medium:
          return ("#f39c12", "MEDIUM");
        default:
          return ("#95a5a6", "INFO");
      }
    }

    #endregion

    #region Automatic object update rules

    /// <summary>
    /// Builds the rule table from data.RuleStates, joined with the current configuration by Key. It
    /// returns empty when there are no states. Any exception logs a warning and hides the whole
    /// card.
    /// </summary>
    public static string GetRuleExecutionStatusHtml(QueueStatusCache.QueueStatusData data, Configuration configuration)
    {
      try
      {
        List<RuleExecutionState> ruleStates = data.RuleStates;
        if (ruleStates == null || ruleStates.Count == 0)
          return "";

        // Index of the configured rules by Key, skipping null entries and blank keys. Keys must be
        // unique: ToDictionary throws on a duplicate, which reaches the catch and hides the card.
        Dictionary<string, AutomaticObjectUpdate_Confs> configsByKey =
          (configuration?.BgOperations?.AutomaticObjectUpdates ?? new List<AutomaticObjectUpdate_Confs>())
          .Where(c => c != null && !string.IsNullOrWhiteSpace(c.Key))
          .ToDictionary(c => c.Key, c => c);

        var rows = new StringBuilder();
        // Running rules come first, because true sorts above false in descending order; then the
        // most recently started.
        foreach (RuleExecutionState state in ruleStates
          .OrderByDescending(s => s.Status == RuleExecutionStatus.InProgress)
          .ThenByDescending(s => s.StartedUtc))
        {
          string statusIcon, statusColor, statusLabel;
          switch (state.Status)
          {
            case RuleExecutionStatus.InProgress:
              statusIcon = "🔄";
              statusColor = "#3498db";
              // For running rules PendingDeletion only changes the label. For paused, completed
              // and stopped rules it also turns the label red.
              statusLabel = state.PendingDeletion ? "In Progress (deleting)" : "In Progress";
              break;
            case RuleExecutionStatus.Paused:
              statusIcon = "⏸\uFE0F";
              statusColor = state.PendingDeletion ? "#c0392b" : "#f39c12";
              statusLabel = state.PendingDeletion ? "Paused (deleting)" : "Paused";
              break;
            case RuleExecutionStatus.Completed:
              statusIcon = "✅";
              statusColor = state.PendingDeletion ? "#c0392b" : "#27ae60";
              statusLabel = state.PendingDeletion ? "Completed (deleting)" : "Completed";
              break;
            case RuleExecutionStatus.Stopped:
              statusIcon = "⏹\uFE0F";
              statusColor = state.PendingDeletion ? "#c0392b" : "#95a5a6";
              statusLabel = state.PendingDeletion ? "Stopped (deleting)" : "Stopped";
              break;
            default:
              statusIcon = "❓";
              statusColor = "#95a5a6";
              statusLabel = "Unknown";
              break;
          }

          string details = "";
          if (state.Status == RuleExecutionStatus.InProgress)
          {
            // When no search total was recorded, processed plus skipped is used instead: 40
            // updated and 5 skipped show "45 searched". For running rules the cursor value is
            // appended.
            int searched = state.TotalSearched > 0 ? state.TotalSearched : state.TotalProcessed + state.TotalSkipped;
            string skipped = state.TotalSkipped > 0 ? string.Format(", {0} skipped", state.TotalSkipped) : "";
            details = string.Format("<span style='color:#666;font-size:11px;'> ({0} searched, {1} updated{2}, cursor: {3})</span>", searched, state.TotalProcessed, skipped, state.LastProcessedId);
          }
          else if (state.Status == RuleExecutionStatus.Completed && state.LastCompletedUtc.HasValue)
          {
            // Completed rules show the same counts, followed by how long ago the run finished.
            TimeSpan age = DateTime.UtcNow - state.LastCompletedUtc.Value;
            int searched = state.TotalSearched > 0 ? state.TotalSearched : state.TotalProcessed + state.TotalSkipped;
            string skipped = state.TotalSkipped > 0 ? string.Format(", {0} skipped", state.TotalSkipped) : "";
            details = string.Format("<span style='color:#666;font-size:11px;'> ({0} searched, {1} updated{2}, {3})</span>", searched, state.TotalProcessed, skipped, FormatTimeAgo(age));
          }
          else if (state.Status == RuleExecutionStatus.Paused && state.PausedUntilUtc.HasValue)
          {
            // Shown only while the pause end is still in the future. Example: 25 h 30 m left gives
            // TotalHours 25 and Minutes 30, so the text is "resumes in 25h 30m".
            TimeSpan remaining = state.PausedUntilUtc.Value - DateTime.UtcNow;
            if (remaining.TotalMinutes > 0d)
              details = string.Format("<span style='color:#666;font-size:11px;'> (resumes in {0}h {1}m)</span>", (int)remaining.TotalHours, remaining.Minutes);
          }
          else if (state.Status == RuleExecutionStatus.Stopped && state.EstimatedObjectCount.HasValue)
          {
            // Estimates at or above Constants.MaxSearchResults display as "100,000+"; others use
            // group separators. The age of the estimate is appended when its timestamp is known.
            string estimate = state.EstimatedObjectCount.Value >= Constants.MaxSearchResults ? "100,000+" : state.EstimatedObjectCount.Value.ToString("N0");
            string estimatedAt = state.EstimatedAtUtc.HasValue ? ", updated " + FormatTimeAgo(DateTime.UtcNow - state.EstimatedAtUtc.Value) : "";
            details = "<span style='color:#666;font-size:11px;'> (~" + estimate + " objects" + estimatedAt + ")</span>";
          }

          // The current configuration wins. If the rule is no longer configured, the config the
          // state was started with is used. Either way ruleConfig may be null, which the
          // formatters below handle.
          AutomaticObjectUpdate_Confs ruleConfig = configsByKey.TryGetValue(state.Key, out AutomaticObjectUpdate_Confs foundConfig) ? foundConfig : state.GetRunningConfig();
          string schedule = FormatRuleSchedule(ruleConfig);
          string lastRun = state.LastCompletedUtc.HasValue
            ? string.Format("{0:g}", state.LastCompletedUtc.Value.ToLocalTime())
            : "<span style='color:#999;'>never</span>";
          string nextRun = FormatRuleNextRun(state, ruleConfig, DateTime.UtcNow);
          // Without a config the rule counts as non-recurring, so no stop-recurring button
          // appears.
          string actions = BuildRuleActionButtons(state, ruleConfig?.RecurringUpdate ?? false);

          // The rule name is escaped and falls back to Key when Name is null. The details,
          // schedule and run-time cells are markup built above.
          rows.Append("\r\n                    <tr style='border-bottom:1px solid #eee;'>\r\n                        <td style='padding:6px 8px;'><span style='font-size:14px;'>" + statusIcon + "</span></td>\r\n                        <td style='padding:6px 8px;color:" + statusColor + ";font-weight:500;'>" + statusLabel + "</td>\r\n                        <td style='padding:6px 8px;'>" + SecurityElement.Escape(state.Name ?? state.Key) + details + "</td>\r\n                        <td style='padding:6px 8px;color:#888;font-size:11px;'>" + schedule + "</td>\r\n                        <td style='padding:6px 8px;font-size:11px;'>" + lastRun + "</td>\r\n                        <td style='padding:6px 8px;font-size:11px;'>" + nextRun + "</td>\r\n                        <td style='padding:6px 8px;white-space:nowrap;'>" + actions + "</td>\r\n                    </tr>");
        }

        return string.Format("\r\n<div style='max-width:900px;background:#fff;border:1px solid #dee2e6;border-radius:8px;margin-bottom:12px;margin-left:8px;padding:12px;'>\r\n    <div style='font-weight:600;color:#2c3e50;margin-bottom:8px;font-size:14px;'>📊 Automatic Object Update Rules</div>\r\n    <table style='width:100%;border-collapse:collapse;font-size:13px;'>\r\n        <thead>\r\n            <tr style='border-bottom:2px solid #dee2e6;'>\r\n                <th style='padding:6px 8px;text-align:left;width:30px;'></th>\r\n                <th style='padding:6px 8px;text-align:left;width:80px;'>Status</th>\r\n                <th style='padding:6px 8px;text-align:left;'>Rule</th>\r\n                <th style='padding:6px 8px;text-align:left;width:110px;'>Schedule</th>\r\n                <th style='padding:6px 8px;text-align:left;width:130px;'>Last run</th>\r\n                <th style='padding:6px 8px;text-align:left;width:110px;'>Next run</th>\r\n                <th style='padding:6px 8px;text-align:left;width:120px;'>Actions</th>\r\n            </tr>\r\n        </thead>\r\n        <tbody>\r\n            {0}\r\n        </tbody>\r\n    </table>\r\n</div>", rows);
      }
      catch (Exception ex)
      {
        Logger?.Warn($"Failed to get rule execution status: {ex.Message}");
        return "";
      }
    }

    /// <summary>
    /// Non-recurring rules read "one-time" whatever their schedule type. A missing config shows a
    /// dash.
    /// </summary>
    private static string FormatRuleSchedule(AutomaticObjectUpdate_Confs config)
    {
      if (config == null)
        return "<span style='color:#999;'>—</span>";
      if (!config.RecurringUpdate)
        return "one-time";

      switch (config.ScheduleType)
      {
        case ScheduleType.EveryXHours:
          if (config.RepeatEveryHours != 1)
            return string.Format("every {0} h", config.RepeatEveryHours);
          return "hourly";
        case ScheduleType.Cron:
          return HumanizeCron(config.CronExpression);
        default:
          return "every cycle";
      }
    }

    /// <summary>
    /// Checks run in priority order: running, paused with an end time, stopped, then the schedule.
    /// A Paused state without PausedUntilUtc falls through to the schedule computation.
    /// </summary>
    private static string FormatRuleNextRun(RuleExecutionState state, AutomaticObjectUpdate_Confs config, DateTime nowUtc)
    {
      if (state.Status == RuleExecutionStatus.InProgress)
        return "<span style='color:#3498db;'>running now</span>";

      if (state.Status == RuleExecutionStatus.Paused && state.PausedUntilUtc.HasValue)
        return string.Format("{0:g}", state.PausedUntilUtc.Value.ToLocalTime());

      if (state.Status == RuleExecutionStatus.Stopped)
        return "<span style='color:#999;'>manual start</span>";

      if (config == null || !config.RecurringUpdate)
        return "<span style='color:#999;'>—</span>";

      DateTime? nextRunUtc;
      switch (config.ScheduleType)
      {
        case ScheduleType.EveryXHours:
          // An interval of zero or less is treated as one hour. Example: completed at 10:00 UTC
          // with every 3 h gives 13:00 UTC, displayed in local time.
          int hours = config.RepeatEveryHours > 0 ? config.RepeatEveryHours : 1;
          nextRunUtc = state.LastCompletedUtc.HasValue
            ? state.LastCompletedUtc.Value.AddHours(hours)
            : (DateTime?)null;
          break;
        case ScheduleType.Cron:
          // For cron schedules the base time is the last completion, or now if the rule never
          // completed. CronScheduler supplies the next occurrence after that base.
          nextRunUtc = !string.IsNullOrWhiteSpace(config.CronExpression)
            ? CronScheduler.GetNextOccurrence(config.CronExpression, state.LastCompletedUtc ?? nowUtc)
            : (DateTime?)null;
          break;
        default:
          nextRunUtc = null;
          break;
      }

      // When no time can be computed, the text is "next cycle". This covers a never-completed
      // hourly rule, a blank cron and other schedule types. A time already passed reads "due now".
      if (!nextRunUtc.HasValue)
        return "<span style='color:#27ae60;'>next cycle</span>";
      if (nextRunUtc.Value <= nowUtc)
        return "<span style='color:#27ae60;'>due now</span>";
      return string.Format("{0:g}", nextRunUtc.Value.ToLocalTime());
    }

    /// <summary>
    /// Command IDs take the form "__Command|safeKey". The rule key is passed through
    /// RuleExecutionManager.ToSafeKey so it fits the pipe-separated ID.
    /// </summary>
    public static string BuildRuleActionButtons(RuleExecutionState state, bool isRecurring)
    {
      var html = new StringBuilder();
      string safeKey = RuleExecutionManager.ToSafeKey(state.Key);

      // A paused rule with a pending deletion gets a single button, which sends the stop command
      // to delete it at once. The note beside it tells the user the rule otherwise waits for
      // completion.
      if (state.PendingDeletion && state.Status == RuleExecutionStatus.Paused)
      {
        DashboardDomainCommandEx deleteButton = CreateCommandButton("__StopRule|" + safeKey, "🗑\uFE0F", "3px 8px", "11px", "#e74c3c", "3px");
        deleteButton.Attributes.Add("title", "Delete now (skip remaining)");
        return DashboardHelper.ToXmlString(deleteButton, false) + "<span style='color:#c0392b;font-size:10px;margin-left:4px;'>or waits for completion</span>";
      }

      switch (state.Status)
      {
        case RuleExecutionStatus.InProgress:
          {
            // The trailing "|24" carries the pause length that the tooltip calls 24 hours.
            DashboardDomainCommandEx pauseButton = CreateCommandButton("__PauseRule|" + safeKey + "|24", "⏸\uFE0F", "3px 8px", "11px", "#f39c12", "3px");
            pauseButton.Styles.Add("margin-right", "4px");
            pauseButton.Attributes.Add("title", state.PendingDeletion ? "Pause (will be deleted after completion)" : "Pause for 24 hours");

            // While deletion is pending, the same stop command is shown as a trash icon with a
            // delete tooltip.
            DashboardDomainCommandEx stopButton = CreateCommandButton("__StopRule|" + safeKey, state.PendingDeletion ? "🗑\uFE0F" : "⏹\uFE0F", "3px 8px", "11px", "#e74c3c", "3px");
            stopButton.Attributes.Add("title", state.PendingDeletion ? "Stop and delete now" : "Stop execution");

            html.Append(DashboardHelper.ToXmlString(pauseButton, false));
            html.Append(DashboardHelper.ToXmlString(stopButton, false));
            break;
          }
        case RuleExecutionStatus.Paused:
          {
            DashboardDomainCommandEx resumeButton = CreateCommandButton("__ResumeRule|" + safeKey, "▶\uFE0F", "3px 8px", "11px", "#27ae60", "3px");
            resumeButton.Styles.Add("margin-right", "4px");
            resumeButton.Attributes.Add("title", "Resume execution");

            DashboardDomainCommandEx stopButton = CreateCommandButton("__StopRule|" + safeKey, "⏹\uFE0F", "3px 8px", "11px", "#e74c3c", "3px");
            stopButton.Attributes.Add("title", "Stop execution");

            html.Append(DashboardHelper.ToXmlString(resumeButton, false));
            html.Append(DashboardHelper.ToXmlString(stopButton, false));
            break;
          }
        case RuleExecutionStatus.Completed:
          {
            DashboardDomainCommandEx startButton = CreateCommandButton("__StartRule|" + safeKey, "▶\uFE0F", "3px 8px", "11px", "#27ae60", "3px");
            startButton.Styles.Add("margin-right", "4px");
            startButton.Attributes.Add("title", "Start new run");

            DashboardDomainCommandEx previewButton = CreateCommandButton("__UpdatePreview|" + safeKey, "🔍", "3px 8px", "11px", "#9b59b6", "3px");
            previewButton.Attributes.Add("title", "Update preview count");

            html.Append(DashboardHelper.ToXmlString(startButton, false));
            html.Append(DashboardHelper.ToXmlString(previewButton, false));

            // After completion only recurring rules get the extra grey button. It reuses
            // __StopRule, and its tooltip explains it only blocks future automatic runs.
            if (isRecurring)
            {
              DashboardDomainCommandEx stopRecurringButton = CreateCommandButton("__StopRule|" + safeKey, "⏹\uFE0F", "3px 8px", "11px", "#95a5a6", "3px");
              stopRecurringButton.Styles.Add("margin-left", "4px");
              stopRecurringButton.Attributes.Add("title", "Stop recurring — prevents future automatic runs (does not interrupt an active run). Press ▶ to start again.");
              html.Append(DashboardHelper.ToXmlString(stopRecurringButton, false));
            }
            break;
          }
        case RuleExecutionStatus.Stopped:
          {
            DashboardDomainCommandEx startButton = CreateCommandButton("__StartRule|" + safeKey, "▶\uFE0F", "3px 8px", "11px", "#27ae60", "3px");
            startButton.Styles.Add("margin-right", "4px");
            startButton.Attributes.Add("title", "Start rule execution");

            DashboardDomainCommandEx previewButton = CreateCommandButton("__UpdatePreview|" + safeKey, "🔍", "3px 8px", "11px", "#9b59b6", "3px");
            previewButton.Attributes.Add("title", "Update preview count");

            html.Append(DashboardHelper.ToXmlString(startButton, false));
            html.Append(DashboardHelper.ToXmlString(previewButton, false));
            break;
          }
        default:
          // An unrecognised status gets a grey dash instead of buttons.
          html.Append("<span style='color:#999;font-size:11px;'>-</span>");
          break;
      }

      return html.ToString();
    }

    #endregion

    #region Queue status and tools

    /// <summary>
    /// This header always renders and has no catch. It flags issues when anything is stuck,
    /// anything is dead-lettered, or StatusReporter reports recent errors.
    /// </summary>
    public static string GetQueueStatusHeaderHtml(QueueStatusCache.QueueStatusData data, string refreshCommandId)
    {
      bool hasRecentErrors = StatusReporter.HasRecentErrors;
      bool hasIssues = data.StuckCount > 0 || data.DeadLetterCount > 0 || hasRecentErrors;
      string headerIcon = hasIssues ? "⚠\uFE0F" : "📋";

      // A placeholder snapshot has no meaningful LastUpdated, so a dash and "loading…" are shown
      // instead of a time and an age.
      string lastUpdatedTime = !data.IsPlaceholder
        ? data.LastUpdated.ToLocalTime().ToString("HH:mm:ss")
        : "—";
      TimeSpan age = DateTime.UtcNow - data.LastUpdated;
      string ageText = data.IsPlaceholder ? "loading…" : FormatTimeAgo(age);

      // Built by hand rather than with CreateCommandButton because it uses an outlined transparent
      // style instead of white text on a fill. The command ID comes from the caller.
      var refreshButton = new DashboardDomainCommandEx
      {
        DomainCommandID = refreshCommandId,
        Title = "🔄",
        Icon = ""
      };
      refreshButton.Styles.Add("padding", "2px 6px");
      refreshButton.Styles.Add("font-size", "12px");
      refreshButton.Styles.Add("background", "transparent");
      refreshButton.Styles.Add("color", "#3498db");
      refreshButton.Styles.Add("border", "1px solid #3498db");
      refreshButton.Styles.Add("border-radius", "3px");
      refreshButton.Styles.Add("cursor", "pointer");

      string stuckColor = data.StuckCount > 0 ? "#c0392b" : "#27ae60";
      // The queued count turns orange above 50, the same threshold GetStatusColors uses for
      // "Busy".
      string queueColor = data.QueueLength > 50 ? "#e67e22" : "#2c3e50";
      string deadLetterColor = data.DeadLetterCount > 0 ? "#c0392b" : "#27ae60";
      string errorsHtml = hasRecentErrors
        ? " <span style='color:#c0392b;font-size:13px;font-weight:600;margin-left:12px;'>⚠\uFE0F Errors reported</span>"
        : "";
      string deadLetterHtml = data.DeadLetterCount > 0
        ? string.Format("\r\n    <div style='margin-top:10px;padding:8px 12px;background:#fdecea;border:1px solid #f5c6cb;border-left:4px solid #c0392b;border-radius:6px;color:#7b241c;font-size:12px;'>\r\n        💀 <strong>{0} object(s) in the dead-letter list.</strong>\r\n        These updates were given up after their retry window expired and need manual attention.\r\n        Open the <strong>NVS Browser</strong> below to review, fix the root cause, and retry them.\r\n    </div>", data.DeadLetterCount)
        : "";

      // Only non-zero kinds are listed: 3 updates and 1 transition give "(3 update(s) · 1
      // transition(s))". If every count is zero, the breakdown is omitted.
      var breakdown = new List<string>();
      if (data.UpdateCount > 0)
        breakdown.Add(string.Format("{0} update(s)", data.UpdateCount));
      if (data.CreateCount > 0)
        breakdown.Add(string.Format("{0} creation(s)", data.CreateCount));
      if (data.TransitionCount > 0)
        breakdown.Add(string.Format("{0} transition(s)", data.TransitionCount));
      if (data.OtherCount > 0)
        breakdown.Add(string.Format("{0} other", data.OtherCount));
      string breakdownHtml = breakdown.Count > 0
        ? "<span style='color:#888;font-size:11px;margin-left:6px;'>(" + string.Join(" · ", breakdown) + ")</span>"
        : "";

      // Placeholders {0}-{14} map in order to the arguments below. The queue icon is fixed, while
      // the stuck and dead-letter icons switch between a warning mark and a check mark.
      return string.Format("\r\n<div style='max-width:900px;background:#fff;border:1px solid #dee2e6;border-radius:8px;margin-top:12px;margin-bottom:12px;margin-left:8px;padding:12px 16px;'>\r\n    <div style='display:flex;align-items:center;gap:16px;flex-wrap:wrap;'>\r\n        <span style='font-weight:600;color:#2c3e50;font-size:14px;'>{0} Queue Status</span>\r\n        <span style='color:#999;'>│</span>\r\n        <span style='font-size:20px;'>📋</span><span style='font-size:15px;'><strong style='color:{1};'>{2}</strong> <span style='color:#888;font-size:12px;'>queued</span></span>{3}\r\n        <span style='color:#ddd;'>│</span>\r\n        <span style='font-size:20px;'>{4}</span><span style='font-size:15px;'><strong style='color:{5};'>{6}</strong> <span style='color:#888;font-size:12px;'>stuck</span></span>\r\n        <span style='color:#ddd;'>│</span>\r\n        <span style='font-size:20px;'>{7}</span><span style='font-size:15px;'><strong style='color:{8};'>{9}</strong> <span style='color:#888;font-size:12px;'>dead-letter</span></span>\r\n        <span style='color:#ddd;'>│</span>\r\n        <span style='color:#888;font-size:12px;'>🕐 {10} ({11})</span>\r\n        <span>{12}</span>{13}\r\n    </div>{14}\r\n</div>",
        headerIcon,
        queueColor,
        data.QueueLength,
        breakdownHtml,
        data.StuckCount > 0 ? "⚠\uFE0F" : "✅",
        stuckColor,
        data.StuckCount,
        data.DeadLetterCount > 0 ? "💀" : "✅",
        deadLetterColor,
        data.DeadLetterCount,
        lastUpdatedTime,
        ageText,
        DashboardHelper.ToXmlString(refreshButton, false),
        errorsHtml,
        deadLetterHtml);
    }

    /// <summary>
    /// A fixed tool bar of four command buttons that does not depend on any status data.
    /// </summary>
    public static string GetNvsBrowserButtonHtml()
    {
      DashboardDomainCommandEx nvsBrowserButton = CreateCommandButton("__ShowNvsBrowser", "Open NVS Browser", "10px 20px", "13px", "#3498db", "6px");
      // Only this button has an image icon. The others set Icon to empty and rely on the emoji in
      // their titles.
      nvsBrowserButton.Icon = "Resources/Images/browse.png";

      DashboardDomainCommandEx expressionBuilderButton = CreateCommandButton("__ShowExpressionBuilder", "🔧 Expression Builder", "10px 20px", "13px", "#27ae60", "6px");
      expressionBuilderButton.Icon = "";

      DashboardDomainCommandEx upgradeButton = CreateCommandButton("__ConvertLikeSyntax", "🔄 Upgrade from Legacy PC", "10px 20px", "13px", "#e67e22", "6px");
      upgradeButton.Icon = "";

      DashboardDomainCommandEx cancelTasksButton = CreateCommandButton("__CancelWaitingTasks", "🛑 Cancel All Waiting Tasks", "10px 20px", "13px", "#c0392b", "6px");
      cancelTasksButton.Icon = "";

      return "\r\n<div style='max-width:900px;background:#fff;border:1px solid #dee2e6;border-radius:8px;margin-top:12px;margin-bottom:16px;margin-left:8px;padding:12px;'>\r\n    <div style='display:flex;gap:12px;'>\r\n        "
        + DashboardHelper.ToXmlString(nvsBrowserButton, false) + "\r\n        "
        + DashboardHelper.ToXmlString(expressionBuilderButton, false) + "\r\n        "
        + DashboardHelper.ToXmlString(upgradeButton, false) + "\r\n        "
        + DashboardHelper.ToXmlString(cancelTasksButton, false) + "\r\n    </div>\r\n</div>";
    }

    #endregion

    #region Automatic state transitions

    /// <summary>
    /// Renders the configured automatic state transitions in one table, grouped by workflow, and
    /// adds runtime info from data.TransitionInfoByGuid. It returns empty when nothing is
    /// configured or every transition entry is null.
    /// </summary>
    public static string GetStateTransitionStatusHtml(QueueStatusCache.QueueStatusData data, Configuration config)
    {
      try
      {
        AutomaticStateTransitions stateTransitions = config?.BgOperations?.StateTransitions;
        if (stateTransitions == null || stateTransitions.Workflows == null || stateTransitions.Workflows.Count == 0)
          return "";

        DateTime nowUtc = DateTime.UtcNow;
        var rows = new StringBuilder();
        int totalTransitions = 0;

        // Each workflow's rows are collected first so its header row can show the count. The
        // header and rows are then appended together.
        foreach (WorkFlowConfs workflowConf in stateTransitions.Workflows)
        {
          if (workflowConf?.AutomaticStateTransitions == null)
            continue;

          var workflowRows = new StringBuilder();
          int workflowTransitions = 0;

          foreach (AutomaticStateTransition transition in workflowConf.AutomaticStateTransitions)
          {
            if (transition == null)
              continue;

            workflowTransitions++;
            totalTransitions++;

            // A blank name shows "(unnamed)"; any other name is escaped.
            string name = string.IsNullOrWhiteSpace(transition.Name) ? "(unnamed)" : SecurityElement.Escape(transition.Name);
            string realtimeMarker = transition.RunInRealtime ? " <span title='Also runs in real-time'>⚡</span>" : "";
            string schedule = FormatSchedule(transition);
            // For cron schedules the raw expression goes into a cell tooltip, since the cell text
            // may be a humanized form of it.
            string cronTitle = transition.ScheduleType == ScheduleType.Cron && !string.IsNullOrWhiteSpace(transition.CronExpression)
              ? " title='cron: " + SecurityElement.Escape(transition.CronExpression) + "'"
              : "";

            // A null guid is replaced by "" so the lookup key is never null. A miss leaves info
            // null, so the last run reads "never" and forced stays false.
            data.TransitionInfoByGuid.TryGetValue(transition.ArrayElementGuid ?? "", out QueueStatusCache.StateTransitionInfo info);
            DateTime? lastRunUtc = info?.LastRunUtc;
            int? lastCount = info?.LastCount;
            string lastRun = lastRunUtc.HasValue
              ? string.Format("{0:g}", lastRunUtc.Value.ToLocalTime()) + (lastCount.HasValue ? string.Format(" <span style='color:#888;'>({0} moved)</span>", lastCount) : "")
              : "<span style='color:#999;'>never</span>";

            bool forced = info?.Forced ?? false;
            // A forced run overrides the computed schedule. A null from ComputeNextRunUtc is shown
            // as running every cycle.
            DateTime? nextRunUtc = StateTransitionScheduleStore.ComputeNextRunUtc(transition, lastRunUtc, nowUtc);
            string nextRun;
            if (forced)
              nextRun = "<span style='color:#27ae60;'>queued now</span>";
            else if (!nextRunUtc.HasValue)
              nextRun = "<span style='color:#888;'>every cycle</span>";
            else if (nextRunUtc.Value <= nowUtc)
              nextRun = "<span style='color:#27ae60;'>due now</span>";
            else
              nextRun = string.Format("{0:g}", nextRunUtc.Value.ToLocalTime());

            string actions = BuildStateTransitionButtons(transition.ArrayElementGuid);

            workflowRows.Append("\r\n                    <tr style='border-bottom:1px solid #eee;'>\r\n                        <td style='padding:6px 8px 6px 24px;font-weight:500;'>" + name + realtimeMarker + "</td>\r\n                        <td style='padding:6px 8px;color:#888;font-size:11px;'" + cronTitle + ">" + schedule + "</td>\r\n                        <td style='padding:6px 8px;font-size:11px;'>" + lastRun + "</td>\r\n                        <td style='padding:6px 8px;font-size:11px;'>" + nextRun + "</td>\r\n                        <td style='padding:6px 8px;white-space:nowrap;'>" + actions + "</td>\r\n                    </tr>");
          }

          // Workflows whose transition list contains only nulls are left out entirely.
          if (workflowTransitions == 0)
            continue;

          int workflowId = workflowConf?.Workflow != null ? workflowConf.Workflow.ID : -1;
          string workflowName;
          // A positive ID found in the snapshot's WorkflowNames uses that name as stored.
          // Otherwise the escaped alias is used, or a placeholder.
          if (workflowId <= 0 || data.WorkflowNames == null || !data.WorkflowNames.TryGetValue(workflowId, out string knownName))
          {
            workflowName = !string.IsNullOrWhiteSpace(workflowConf?.Workflow?.Alias)
              ? SecurityElement.Escape(workflowConf.Workflow.Alias)
              : "(unspecified workflow)";
          }
          else
          {
            workflowName = knownName;
          }

          rows.Append(string.Format("\r\n                    <tr style='background:#f4f6f8;'>\r\n                        <td colspan='5' style='padding:7px 8px;font-weight:600;color:#2c3e50;border-top:1px solid #dee2e6;'>📋 {0} <span style='color:#888;font-weight:400;font-size:11px;'>({1})</span></td>\r\n                    </tr>", workflowName, workflowTransitions));
          rows.Append(workflowRows);
        }

        if (totalTransitions == 0)
          return "";

        return string.Format("\r\n<div style='max-width:900px;background:#fff;border:1px solid #dee2e6;border-radius:8px;margin-bottom:12px;margin-left:8px;padding:12px;'>\r\n    <div style='font-weight:600;color:#2c3e50;margin-bottom:8px;font-size:14px;'>🔀 Automatic State Transitions</div>\r\n    <table style='width:100%;border-collapse:collapse;font-size:13px;'>\r\n        <thead>\r\n            <tr style='border-bottom:2px solid #dee2e6;'>\r\n                <th style='padding:6px 8px;text-align:left;'>Transition</th>\r\n                <th style='padding:6px 8px;text-align:left;width:130px;'>Schedule</th>\r\n                <th style='padding:6px 8px;text-align:left;width:150px;'>Last run</th>\r\n                <th style='padding:6px 8px;text-align:left;width:120px;'>Next run</th>\r\n                <th style='padding:6px 8px;text-align:left;width:80px;'>Actions</th>\r\n            </tr>\r\n        </thead>\r\n        <tbody>\r\n            {0}\r\n        </tbody>\r\n    </table>\r\n</div>", rows);
      }
      catch (Exception ex)
      {
        Logger?.Warn($"Failed to get state transition status: {ex.Message}");
        return "";
      }
    }

    /// <summary>
    /// Resolves a workflow display name and stores escaped results per ID in the caller-owned
    /// cache. Non-positive IDs return the alias, or a placeholder, without touching the vault or
    /// the cache.
    /// </summary>
    internal static string GetWorkflowName(Vault vault, WorkFlowConfs workflowConf, Dictionary<int, string> cache)
    {
      int workflowId = workflowConf?.Workflow != null ? workflowConf.Workflow.ID : -1;
      if (workflowId <= 0)
      {
        if (string.IsNullOrWhiteSpace(workflowConf?.Workflow?.Alias))
          return "(unspecified workflow)";
        return SecurityElement.Escape(workflowConf.Workflow.Alias);
      }

      if (cache.TryGetValue(workflowId, out string cachedName))
        return cachedName;

      string name = null;
      try
      {
        // Reads the item from the built-in workflows value list. A failure is logged and treated
        // like a missing name.
        name = vault.ValueListItemOperations.GetValueListItemByID((int)MFBuiltInValueList.MFBuiltInValueListWorkflows, workflowId)?.Name;
      }
      catch (Exception ex)
      {
        Logger?.Warn($"Failed to resolve workflow name for id {workflowId}: {ex.Message}");
      }

      // Fallback order is the vault name, then the alias, then text such as "Workflow 12" for ID
      // 12.
      if (string.IsNullOrEmpty(name))
      {
        name = !string.IsNullOrWhiteSpace(workflowConf?.Workflow?.Alias)
          ? workflowConf.Workflow.Alias
          : string.Format("Workflow {0}", workflowId);
      }

      // The ?? keeps the unescaped value should Escape return null.
      string escapedName = SecurityElement.Escape(name) ?? name;
      // Fallback names are cached too, so a failed vault lookup is not retried for that ID while
      // the cache lives.
      cache[workflowId] = escapedName;
      return escapedName;
    }

    /// <summary>
    /// Same mapping as FormatRuleSchedule, without the recurrence check. RepeatEveryHours 1 gives
    /// "hourly" and 4 gives "every 4 h".
    /// </summary>
    private static string FormatSchedule(AutomaticStateTransition transition)
    {
      switch (transition.ScheduleType)
      {
        case ScheduleType.EveryXHours:
          if (transition.RepeatEveryHours != 1)
            return string.Format("every {0} h", transition.RepeatEveryHours);
          return "hourly";
        case ScheduleType.Cron:
          return HumanizeCron(transition.CronExpression);
        default:
          return "every cycle";
      }
    }

    /// <summary>
    /// Turns common five-field cron patterns into short text. Anything else, including expressions
    /// with a different field count, comes back as the escaped, trimmed string. Blank input reads
    /// "every cycle", like schedules without a cron.
    /// </summary>
    private static string HumanizeCron(string cron)
    {
      if (string.IsNullOrWhiteSpace(cron))
        return "every cycle";

      string trimmed = cron.Trim();
      // Splits on spaces and tabs and drops empty entries, so repeated whitespace between fields
      // is tolerated.
      string[] fields = trimmed.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
      if (fields.Length != 5)
        return SecurityElement.Escape(trimmed);

      string minute = NormalizeCronField(fields[0]);
      string hour = NormalizeCronField(fields[1]);
      string dayOfMonth = NormalizeCronField(fields[2]);
      string month = NormalizeCronField(fields[3]);
      string dayOfWeek = NormalizeCronField(fields[4]);

      if (minute == "*" && hour == "*" && dayOfMonth == "*" && month == "*" && dayOfWeek == "*")
        return "every minute";

      bool everyDay = dayOfMonth == "*" && month == "*" && dayOfWeek == "*";

      if (hour == "*" && everyDay)
      {
        if (minute.StartsWith("*/") && int.TryParse(minute.Substring(2), out int minuteStep) && minuteStep > 0)
          return string.Format("every {0} min", minuteStep);
        if (minute == "0")
          return "hourly";
        if (int.TryParse(minute, out int minuteOfHour) && minuteOfHour >= 0 && minuteOfHour <= 59)
          return string.Format("hourly at :{0:D2}", minuteOfHour);
      }

      if (minute == "0" && dayOfMonth == "*" && month == "*" && dayOfWeek == "*" && hour.StartsWith("*/") && int.TryParse(hour.Substring(2), out int hourStep) && hourStep > 0)
      {
        if (hourStep != 1)
          return string.Format("every {0} h", hourStep);
        return "hourly";
      }

      // A fixed minute and hour on every day: "30 2 * * *" gives "daily at 02:30".
      if (everyDay && int.TryParse(minute, out int dailyMinute) && int.TryParse(hour, out int dailyHour) && dailyMinute >= 0 && dailyMinute <= 59 && dailyHour >= 0 && dailyHour <= 23)
        return string.Format("daily at {0:D2}:{1:D2}", dailyHour, dailyMinute);

      // A single numeric weekday: "0 9 * * 1" gives "weekly (Mon 09:00)". Ranges or lists such as
      // "1-5" make WeekdayName return null, so the raw expression is returned.
      if (dayOfMonth == "*" && month == "*" && dayOfWeek != "*" && int.TryParse(minute, out int weeklyMinute) && int.TryParse(hour, out int weeklyHour) && weeklyMinute >= 0 && weeklyMinute <= 59 && weeklyHour >= 0 && weeklyHour <= 23)
      {
        string weekday = WeekdayName(dayOfWeek);
        if (weekday != null)
          return string.Format("weekly ({0} {1:D2}:{2:D2})", weekday, weeklyHour, weeklyMinute);
      }

      return SecurityElement.Escape(trimmed);
    }

    private static string NormalizeCronField(string field)
    {
      if (field != "*/1")
        return field;
      return "*";
    }

    /// <summary>
    /// Accepts a single number only. Both 0 and 7 mean Sunday; anything else, including non-numeric
    /// text, yields null.
    /// </summary>
    private static string WeekdayName(string dayOfWeek)
    {
      if (!int.TryParse(dayOfWeek, out int day))
        return null;

      switch (day)
      {
        case 0:
        case 7:
          return "Sun";
        case 1:
          return "Mon";
        case 2:
          return "Tue";
        case 3:
          return "Wed";
        case 4:
          return "Thu";
        case 5:
          return "Fri";
        case 6:
          return "Sat";
        default:
          return null;
      }
    }

    /// <summary>
    /// Two buttons per transition, run now and preview. Both put the transition's array element
    /// guid after a pipe in the command ID, which tells the handler which transition a click refers
    /// to.
    /// </summary>
    private static string BuildStateTransitionButtons(string arrayElementGuid)
    {
      var html = new StringBuilder();

      DashboardDomainCommandEx runButton = CreateCommandButton("__RunStateTransition|" + arrayElementGuid, "▶\uFE0F", "3px 8px", "11px", "#27ae60", "3px");
      runButton.Styles.Add("margin-right", "4px");
      runButton.Attributes.Add("title", "Run this transition now");

      DashboardDomainCommandEx previewButton = CreateCommandButton("__PreviewStateTransition|" + arrayElementGuid, "🔍", "3px 8px", "11px", "#9b59b6", "3px");
      previewButton.Attributes.Add("title", "Preview matching object count");

      html.Append(DashboardHelper.ToXmlString(runButton, false));
      html.Append(DashboardHelper.ToXmlString(previewButton, false));
      return html.ToString();
    }

    #endregion
  }
}
