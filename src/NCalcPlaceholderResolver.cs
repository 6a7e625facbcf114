using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFilesAPI;

namespace ConsultingPropertyCalculator
{
	// Resolves M-Files property placeholders before expression is handed to NCalc.
	// Replaces %PROPERTY_XX% with __P1, __P2, ... parameter references and adds
	// the values to the parameters dictionary, eliminating all quoting issues.

	internal static class NCalcPlaceholderResolver
	{
		private static readonly MFiles.VAF.Configuration.Logging.ILogger Logger = PcLog.GetLogger(typeof(NCalcPlaceholderResolver));

		// Cache: alias -> propertyDefId. Populated on first use, eliminates per-call
		// DB lookups for the same alias across files in a batch.
		// All reads and writes happen under lock.
		private static readonly Dictionary<string, int> _aliasCache =
			new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
		private static readonly object _aliasCacheLock = new object();

		// Matches %expr.FOREACH% block openers
		private static readonly Regex ForeachOpenPattern = new Regex(
			@"%([^%]+?)\.FOREACH%",
			RegexOptions.IgnoreCase);

		private static readonly Regex NextPattern = new Regex(
			@"%NEXT%",
			RegexOptions.IgnoreCase);
		private static readonly string[] FileFunctionNames = new string[] { "filecount(", "fileid(", "fileids(", "filename(", "filenames(", "fileext(", "fileextensions(", "filelink(", "filelinks(", "fileweblink(", "fileweblinks(" };
		private static readonly string[] ObjectGuidFunctionNames = new string[] { "objectguid(", "objectguids(" };
		private static readonly string[] ObjectLinkFunctionNames = new string[] { "objectlink(", "objectlinks(" };

		// Main entry point. Extracts and processes mainObject(...) blocks,
		// then delegates to ResolvePlaceholders for each placeholder.
		internal static ParameterizedExpression CreateParameterizedExpression(ObjVerEx obj, string expression, ObjVerEx mainObj = null)
		{
			var result = new ParameterizedExpression
			{
				OriginalExpression = expression,
				Expression = expression,
				Parameters = new Dictionary<string, object>()
			};

			if (string.IsNullOrEmpty(expression) || obj == null)
				return result;

			// file functions need the actual file list, so publish a real FileInfoList parameter and rewrite lookup placeholders to [__FL#]
			if (ContainsFileFunction(expression))
			{
				result.Parameters[NCalcCustomFunctions.FileContextKey] = BuildFileInfoList(obj);
				expression = PreProcessFileFunctionPlaceholders(expression, obj, result.Parameters);
				result.Expression = expression;
			}

			// objectguid(...) needs the object's GUID, so publish it as __objguid and rewrite lookup placeholders to [__GL#]
			if (ContainsObjectGuidFunction(expression))
			{
				try
				{
					result.Parameters[NCalcCustomFunctions.ObjectGuidContextKey] = GetObjectGuid(obj);
				}
				catch { }
				expression = PreProcessObjectGuidPlaceholders(expression, obj, result.Parameters);
				result.Expression = expression;
			}

			// objectlink(...) needs vault context to build ObjVerLink, so publish __objctx parameter
			if (ContainsObjectLinkFunction(expression))
			{
				result.Parameters[NCalcCustomFunctions.ObjectContextKey] = obj;
				expression = PreProcessObjectLinkPlaceholders(expression, obj, result.Parameters);
				result.Expression = expression;
			}

			// __M# and __P# use separate counters, so both can start at 0 without their names
			// clashing.
			var mainParamIndex = 0;

			// Extract and process mainObject(...) blocks first
			if (mainObj != null && expression.IndexOf("mainObject(", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				// Must run before ResolvePlaceholders on the whole text; otherwise the block
				// contents would be resolved against obj instead of mainObj.
				expression = ExtractAndProcessMainObjectBlocks(expression, mainObj, result.Parameters, ref mainParamIndex);
				result.Expression = expression;
			}

			var paramIndex = 0;
			// Object placeholders are resolved after mainObject blocks, so anything already turned
			// into __M# references is no longer seen as a %...% placeholder here.
			result.Expression = ResolvePlaceholders(expression, obj, result.Parameters, ref paramIndex);

			// Remove quotes around [__P#] and [__M#] references: '[__P1]' -> [__P1], '[__M1]' -> [__M1]
			result.Expression = Regex.Replace(result.Expression, @"'(\[__[PM]\d+\])'", "$1");

			return result;
		}

		// Marks every character that lies inside a single-quoted string literal.
		// A doubled quote ('') is an escaped quote and keeps the current state, and so does a
		// backslash escape (\' or \\) inside a literal.
		private static bool[] BuildStringLiteralMap(string expression)
		{
			var map = new bool[expression.Length];
			var inString = false;
			var pos = 0;
			while (pos < expression.Length)
			{
				if (inString && expression[pos] == '\\' && pos + 1 < expression.Length)
				{
					map[pos] = true;
					map[pos + 1] = true;
					pos += 2;
				}
				else if (expression[pos] == '\'')
				{
					// A doubled quote keeps the current state and marks both characters the same
					// way, so '' inside a literal does not end it.
					if (pos + 1 < expression.Length && expression[pos + 1] == '\'')
					{
						map[pos] = inString;
						map[pos + 1] = inString;
						pos += 2;
					}
					else
					{
						// An opening quote is marked outside the literal and a closing quote
						// inside it, because the flag is recorded before it is toggled.
						map[pos] = inString;
						inString = !inString;
						pos++;
					}
				}
				else
				{
					map[pos] = inString;
					pos++;
				}
			}
			return map;
		}

		// Replaces each mainObject(...) block by its content, with placeholders
		// resolved against the main object into __M# parameters.
		private static string ExtractAndProcessMainObjectBlocks(string expression, ObjVerEx mainObj, Dictionary<string, object> parameters, ref int mainParamIndex)
		{
			const string marker = "mainObject(";
			var sb = new StringBuilder();
			var scanPos = 0;

			while (scanPos < expression.Length)
			{
				var blockStart = expression.IndexOf(marker, scanPos, StringComparison.OrdinalIgnoreCase);
				if (blockStart < 0)
				{
					sb.Append(expression, scanPos, expression.Length - scanPos);
					break;
				}

				// Emit literal text before the block
				sb.Append(expression, scanPos, blockStart - scanPos);

				var innerStart = blockStart + marker.Length;
				var depth = 1;
				var inString = false;
				var pos = innerStart;

				// Find the matching closing parenthesis, ignoring parentheses inside string literals
				while (pos < expression.Length && depth > 0)
				{
					var ch = expression[pos];
					if (ch == '\'' && !inString)
					{
						inString = true;
					}
					else if (ch == '\'' && inString)
					{
						if (pos + 1 < expression.Length && expression[pos + 1] == '\'')
							pos++;
						else
							inString = false;
					}
					else if (!inString)
					{
						if (ch == '(') depth++;
						else if (ch == ')') depth--;
					}

					// The position is not advanced once depth reaches 0, so pos is left on the
					// closing parenthesis itself.
					if (depth > 0)
						pos++;
				}

				if (depth != 0)
				{
					Logger.Warn($"[mainObject] Unbalanced parentheses at position {blockStart}");
					// On unbalanced parentheses only the marker text is copied and scanning
					// resumes after it; the rest of the text is still scanned for further blocks.
					sb.Append(expression, blockStart, marker.Length);
					scanPos = innerStart;
				}
				else
				{
					var inner = expression.Substring(innerStart, pos - innerStart);
					sb.Append(ResolvePlaceholders(inner, mainObj, parameters, ref mainParamIndex, "__M"));
					// Skips past the closing parenthesis, which is dropped together with the
					// marker.
					scanPos = pos + 1;
				}
			}

			return sb.ToString();
		}

		// Resolves placeholders in an expression string using a specified resolution object.
		// Handles .FOREACH% bulk expansion, single placeholder parameterization, and string literals.
		private static string ResolvePlaceholders(string text, ObjVerEx resolutionObj, Dictionary<string, object> parameters, ref int paramIndex, string prefix = "__P")
		{
			if (string.IsNullOrEmpty(text)) return text;

			// First, expand %expr.FOREACH% blocks if present (support nested placeholders).
			if (text.IndexOf(".FOREACH%", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				text = ExpandForeachBlocksToParameters(text, resolutionObj, parameters, ref paramIndex, prefix);
			}

			// Compute which character ranges are already inside string literals.
			var stringRanges = BuildStringLiteralMap(text);

			// Resolve individual placeholders.
			// Each placeholder becomes its own parameter; multi-value uses separate parameters per value.
			var placeholderPattern = new Regex(@"%\S+?%");

			// Map placeholder strings to resolved parameter reference text (or multi-array string) so nested placeholders within FOREACH share parameters.
			var placeholderToParam = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

			// The counter is copied because a ref parameter cannot be captured by the replace
			// lambda; it is written back after the whole replace.
			var localIndex = paramIndex;

			// The string-literal map is built from the text before replacement, so match.Index
			// still refers to positions in that map while replacing.
			var outText = placeholderPattern.Replace(text, match =>
			{
				var placeholder = match.Value;
				var idx = match.Index;

				// Step 1: Placeholders inside manual string literals are expanded inline and escaped
				if (idx < stringRanges.Length && stringRanges[idx])
				{
					var expandedInsideString = resolutionObj.ExpandPlaceholderText(placeholder, true, false);
					// An empty result, or text the engine left unchanged, is returned as is
					// without escaping; a null result becomes an empty string.
					if (string.IsNullOrEmpty(expandedInsideString) || expandedInsideString == placeholder)
						return expandedInsideString ?? "";
					// Backslashes are doubled before quotes are escaped; in the other order the
					// backslash added in front of a quote would itself be doubled.
					return expandedInsideString.Replace("\\", "\\\\").Replace("'", "\\'");
				}

				// Step 2: Already parameterized (dedup within same block)
				if (placeholderToParam.TryGetValue(placeholder, out var alreadyParamRef))
					return alreadyParamRef;

				// A FOREACH opener still here belongs to a block whose source could not be
				// resolved; it stays as written so that the expression is not evaluated.
				if (ForeachOpenPattern.IsMatch(placeholder))
					return placeholder;

				// Step 3: Try to resolve typed value from M-Files
				var typedValue = ResolveTypedValue(resolutionObj, placeholder);

				// Unresolvable placeholder, such as a property without a value: it becomes a
				// parameter holding null, so the surrounding operator keeps its operand.
				if (typedValue == null)
				{
					var emptyPropName = $"{prefix}{localIndex++}";
					parameters[emptyPropName] = null;
					placeholderToParam[placeholder] = $"[{emptyPropName}]";
					return $"[{emptyPropName}]";
				}

				// Step 4: Handle list / array values (multi-value MSLU properties)
				if (typedValue is List<object> listVal && listVal.Count > 0)
				{
					var refs = new List<string>();
					foreach (var item in listVal)
					{
						// Each list item gets its own consecutive parameter. For example, three
						// items with localIndex 4 yield "[__P4], [__P5], [__P6]" and leave
						// localIndex at 7.
						var itemPropName = $"{prefix}{localIndex++}";
						parameters[itemPropName] = item;
						refs.Add($"[{itemPropName}]");
					}
					var resultStr = string.Join(", ", refs);
					placeholderToParam[placeholder] = resultStr;
					return resultStr;
				}

				// Step 5: Single typed value - create one parameter
				var propName = $"{prefix}{localIndex++}";
				parameters[propName] = typedValue;
				placeholderToParam[placeholder] = $"[{propName}]";
				return $"[{propName}]";
			});

			// Push the local counter back to caller so any parameters added later in the block keep unique indices
			paramIndex = localIndex;

			return outText;
		}

		// Matches %expr.FOREACH% ... %NEXT% blocks (case-insensitive).
		// Returns false if no block opener is found at or after startPos.
		// Sets:
		//   blockStart - index where %expr.FOREACH% begins
		//   source     - the raw expr string
		//   bodyStart  - index where the loop body begins (after .FOREACH%)
		//   bodyEnd    - index where the loop body ends (at %NEXT%)
		//   afterBlock - index where the %NEXT% literal ends
		internal static bool TryMatchForeachBlock(string text, int startPos,
			out int blockStart, out string source,
			out int bodyStart, out int bodyEnd, out int afterBlock)
		{
			blockStart = -1; source = null; bodyStart = -1; bodyEnd = -1; afterBlock = -1;

			var openMatch = ForeachOpenPattern.Match(text, startPos);
			if (!openMatch.Success) return false;

			blockStart = openMatch.Index;
			source = openMatch.Groups[1].Value;
			bodyStart = openMatch.Index + openMatch.Length;

			// Walk forward looking for the matching %NEXT% (with nesting accounting)
			var depth = 0;
			var scanPos = bodyStart;
			while (scanPos < text.Length)
			{
				// Only the nearest opener or %NEXT% matters at each step; openers raise depth and
				// %NEXT% lowers it until the outermost one closes the block.
				var nextOpen = ForeachOpenPattern.Match(text, scanPos);
				var nextNext = NextPattern.Match(text, scanPos);
				var openIdx = nextOpen.Success ? nextOpen.Index : int.MaxValue;
				var nextIdx = nextNext.Success ? nextNext.Index : int.MaxValue;

				if (openIdx == int.MaxValue && nextIdx == int.MaxValue) break;

				if (openIdx < nextIdx)
				{
					depth++;
					scanPos = nextOpen.Index + nextOpen.Length;
				}
				else
				{
					if (depth == 0)
					{
						bodyEnd = nextNext.Index;
						afterBlock = nextNext.Index + nextNext.Length;
						return true;
					}
					depth--;
					scanPos = nextNext.Index + nextNext.Length;
				}
			}

			// Unterminated block — the body runs to the end of the text
			bodyEnd = text.Length;
			afterBlock = text.Length;
			return true;
		}

		private static string ExpandForeachBlocksToParameters(string text, ObjVerEx resolutionObj, Dictionary<string, object> parameters, ref int paramIndex, string prefix)
		{
			var sb = new StringBuilder();
			var scanPos = 0;

			while (scanPos < text.Length)
			{
				if (!TryMatchForeachBlock(text, scanPos, out var blockStart, out var sourceExpr,
					out var bodyStart, out var bodyEnd, out var afterBlock))
				{
					sb.Append(text, scanPos, text.Length - scanPos);
					break;
				}

				// Emit literal text before the block
				sb.Append(text, scanPos, blockStart - scanPos);

				var bodyTemplate = text.Substring(bodyStart, bodyEnd - bodyStart);
				var resolvedObjects = ResolveForeachSourceObjects(resolutionObj, sourceExpr);

				if (resolvedObjects == null)
				{
					// Could not resolve source - leave the block untouched to avoid silent wrong results
					Logger.Warn($"[FOREACH] Source '{sourceExpr}' could not be resolved to an object list; block left unresolved so the result is not evaluated unsafely.");
					// The whole block is kept in the text unchanged; its opener is left as written
					// by the placeholder pass, so the expression is not evaluated.
					sb.Append(text, blockStart, afterBlock - blockStart);
				}
				else
				{
					// An empty lookup list produces an empty list here, so the block is removed
					// and nothing is emitted for it.
					foreach (var item in resolvedObjects)
					{
						// All iterations share paramIndex, so each item's parameters get distinct
						// names.
						var parameterizedItem = ResolvePlaceholders(bodyTemplate, item, parameters, ref paramIndex, prefix);
						sb.Append(parameterizedItem);
					}
				}

				scanPos = afterBlock;
			}

			return sb.ToString();
		}


		private static List<ObjVerEx> ResolveForeachSourceObjects(ObjVerEx obj, string source)
		{
			try
			{
				var propId = ResolvePropertyId(obj.Vault, source);
				// A missing or non-lookup source yields null, which leaves the block unchanged; an
				// empty value yields an empty list, which removes the block.
				if (propId <= 0 || !obj.HasProperty(propId))
					return null;

				var pv = obj.GetProperty(propId);
				if (pv == null || pv.TypedValue.IsNULL() || pv.TypedValue.IsUninitialized())
					return new List<ObjVerEx>();

				var dt = pv.TypedValue.DataType;
				if (dt != MFDataType.MFDatatypeLookup && dt != MFDataType.MFDatatypeMultiSelectLookup)
					return null;

				var lookups = pv.TypedValue.GetValueAsLookups();
				var res = new List<ObjVerEx>();
				if (lookups != null)
				{
					foreach (Lookup lkp in lookups)
					{
						res.Add(new ObjVerEx(obj.Vault, lkp.ObjectType, lkp.Item, lkp.Version));
					}
				}
				return res;
			}
			catch
			{
				return null;
			}
		}

		// Resolves a typed value for a placeholder.
		// Returns the typed value from the M-Files property, or null if unresolvable.
		// Handles: plain placeholders (%PROPERTY_123%), multi-segment paths
		// (%PROPERTY_{guid}.PROPERTY_{guid}%), and MSLU chains.
		internal static object ResolveTypedValue(ObjVerEx obj, string placeholder)
		{
			// Try direct typed resolution first (for native M-Files placeholders)
			var directValue = TryGetDirectTypedValue(obj, placeholder);
			if (directValue != null)
				return directValue;

			// Otherwise, expand the placeholder as a regular property reference
			var expanded = obj.ExpandPlaceholderText(placeholder, true, false);
			if (string.IsNullOrEmpty(expanded) || expanded == placeholder)
				return null; // Engine didn't recognize a known property

			// Typed value resolution for regular property placeholders
			return GetTypedValue(obj, placeholder, expanded);
		}

		// Try to resolve a native M-Files placeholder directly to a typed value.
		// This handles simple property references like %PROPERTY_{guid}% and
		// multi-segment chains like %PROPERTY_{guid}.PROPERTY_{guid2}% that return
		// property arrays or Lookup objects.
		private static object TryGetDirectTypedValue(ObjVerEx obj, string placeholder)
		{
			try
			{
				// Extract the placeholder content between % and %
				var match = System.Text.RegularExpressions.Regex.Match(placeholder, @"^%(.+)%$");
				if (!match.Success)
					return null;

				var key = match.Groups[1].Value;

				// Split by dots (handling nested braces)
				var segments = SplitPlaceholderSegments(key);

				// Only handle pure property chains
				if (segments == null || segments.Count == 0)
					return null;

				// Only pure PROPERTY_ chains are handled here; any other placeholder goes to the
				// engine's text expansion.
				if (!segments.All(seg => seg.StartsWith("PROPERTY_", StringComparison.OrdinalIgnoreCase)))
					return null;

				var current = obj;

				// Traverse all segments except the last
				for (int i = 0; i < segments.Count - 1; i++)
				{
					int propId = ResolvePropertyId(current.Vault, segments[i]);
					if (propId <= 0)
						return null;

					if (!current.HasProperty(propId))
						return null;

					var propValue = current.GetProperty(propId);
					if (propValue == null || propValue.TypedValue.IsNULL() || propValue.TypedValue.IsUninitialized())
						return null;

					var dt = propValue.TypedValue.DataType;

					if (dt == MFDataType.MFDatatypeLookup)
					{
						var singleLookups = propValue.TypedValue.GetValueAsLookups();
						if (singleLookups == null || singleLookups.Count == 0)
							return null;
						// M-Files Lookups collections are 1-based, so index 1 is the first item;
						// only that first item is followed on a single-select hop.
						var lookup = singleLookups[1];
						current = new ObjVerEx(current.Vault, lookup.ObjectType, lookup.Item, lookup.Version);
					}
					else if (dt == MFDataType.MFDatatypeMultiSelectLookup)
					{
						var lookups = propValue.TypedValue.GetValueAsLookups();
						if (lookups == null || lookups.Count == 0)
							return null;

						// A multi-select hop ends the walk; all remaining segments are read from
						// every element of the list.
						var remaining = segments.GetRange(i + 1, segments.Count - i - 1);
						return CollectValuesFromMsluChain(current.Vault, lookups, remaining);
					}
					else
					{
						return null;
					}
				}

				// Last segment: the actual property we want to read directly
				var lastSegment = segments[segments.Count - 1];
				int lastPropId = ResolvePropertyId(current.Vault, lastSegment);
				if (lastPropId <= 0)
					return null;

				return ReadTypedPropertyValue(current, lastPropId);
			}
			catch
			{
				return null;
			}
		}

		// Splits a placeholder's inner key by '.' while respecting nested '{' and '}' braces.
		private static List<string> SplitPlaceholderSegments(string key)
		{
			var segments = new List<string>();
			int braceDepth = 0;
			int segStart = 0;
			for (int i = 0; i < key.Length; i++)
			{
				// Dots inside braces are not split points, so an alias containing '.' stays in one
				// segment.
				if (key[i] == '{') braceDepth++;
				else if (key[i] == '}') braceDepth--;
				else if (key[i] == '.' && braceDepth == 0)
				{
					segments.Add(key.Substring(segStart, i - segStart));
					segStart = i + 1;
				}
			}
			if (segStart < key.Length) segments.Add(key.Substring(segStart));
			return segments;
		}

		// Resolves a segment like "PROPERTY_{guid}" to a property definition ID.
		private static int ResolvePropertyId(Vault vault, string segment)
		{
			var propMatch = System.Text.RegularExpressions.Regex.Match(segment, @"^PROPERTY_\{(.+)\}$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
			if (propMatch.Success)
			{
				var guidOrAlias = propMatch.Groups[1].Value;
				if (StringExtensions.IsGUID(guidOrAlias))
				{
					// An unknown GUID is reported as -1 instead of throwing.
					try { return vault.PropertyDefOperations.GetPropertyDefIDByGUID(guidOrAlias); }
					catch { return -1; }
				}
				else
				{
					return GetPropertyIdByAliasCached(vault, guidOrAlias);
				}
			}

			var directMatch = System.Text.RegularExpressions.Regex.Match(segment, @"^PROPERTY_(\d+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
			if (directMatch.Success && int.TryParse(directMatch.Groups[1].Value, out int directId))
				return directId;

			return -1;
		}

		// Reads a direct property value and converts it to its proper native C# type.
		private static object ReadTypedPropertyValue(ObjVerEx obj, int propertyId)
		{
			if (!obj.HasProperty(propertyId))
				return null;

			var propValue = obj.GetProperty(propertyId);
			if (propValue == null || propValue.TypedValue.IsNULL() || propValue.TypedValue.IsUninitialized())
				return null;

			return ConvertTypedValue(propValue.TypedValue);
		}

		// Converts an M-Files TypedValue to a native C# type for use in NCalc.
		// Preserves real data types: Number->int/long/double, Boolean->bool, Date->DateTime,
		// Lookup->item ID, MultiLookup-> list wrap.
		private static object ConvertTypedValue(TypedValue tv)
		{
			var val = tv.Value;
			switch (tv.DataType)
			{
				case MFDataType.MFDatatypeInteger:
				case MFDataType.MFDatatypeInteger64:
					if (val is int iv) return iv;
					if (val is long lv) return lv;
					// Other numeric representations are widened to long.
					return Convert.ToInt64(val);

				case MFDataType.MFDatatypeFloating:
					if (val is double dv) return dv;
					return Convert.ToDouble(val);

				case MFDataType.MFDatatypeBoolean:
					if (val is bool bv) return bv;
					return Convert.ToBoolean(val);

				case MFDataType.MFDatatypeDate:
				case MFDataType.MFDatatypeTime:
				case MFDataType.MFDatatypeTimestamp:
					if (val is DateTime dtv) return dtv;
					return Convert.ToDateTime(val);

				case MFDataType.MFDatatypeLookup:
					if (val is Lookup lkp)
						return lkp.Item;
					// Some GetValue implementations return a Lookups object directly instead of a single Lookup entry
					var lkups = tv.GetValueAsLookups();
					if (lkups != null && lkups.Count > 0)
						return lkups[1].Item;
					return null;

				case MFDataType.MFDatatypeMultiSelectLookup:
					// Return the lookups wrapped in a comparable container
					var lkupsMulti = tv.GetValueAsLookups();
					if (lkupsMulti != null && lkupsMulti.Count > 0)
					{
						var multiItems = new List<Lookup>();
						foreach (Lookup multi in lkupsMulti)
						{
							multiItems.Add(multi);
						}
						return new ComparableLookupList(multiItems);
					}
					return null;

				default:
					// Text and other types are passed on as their display text.
					return tv.DisplayValue;
			}
		}

		// Collects the terminal property's value from each MSLU element.
		// Intermediate single-select lookups are followed through their first item.
		// Returns a single value if only one result, otherwise a list.
		private static object CollectValuesFromMsluChain(Vault vault, Lookups lookups, List<string> remainingSegments)
		{
			var results = new List<object>();

			foreach (Lookup mslu in lookups)
			{
				try
				{
					var element = new ObjVerEx(vault, mslu.ObjectType, mslu.Item, mslu.Version);

					// Intermediate segments within MSLU element: navigate down
					int i = 0;
					for (; i < remainingSegments.Count - 1; i++)
					{
						var segProp = remainingSegments[i];
						int id = ResolvePropertyId(vault, segProp);
						if (id <= 0 || !element.HasProperty(id)) break;

						var val = element.GetProperty(id);
						if (val == null || val.TypedValue.IsNULL() || val.TypedValue.DataType != MFDataType.MFDatatypeLookup) break;

						var innerLk = val.TypedValue.GetValueAsLookups();
						if (innerLk == null || innerLk.Count == 0) break;
						// Lookups is 1-based; an intermediate single-select lookup inside an MSLU
						// element is followed through its first item only.
						var innerElem = innerLk[1];
						element = new ObjVerEx(vault, innerElem.ObjectType, innerElem.Item, innerElem.Version);
					}
					// An element whose chain stops early adds nothing; its own value is not the
					// one the last segment names.
					if (i < remainingSegments.Count - 1) continue;

					var lastSegment = remainingSegments[remainingSegments.Count - 1];
					int propId = ResolvePropertyId(vault, lastSegment);
					if (propId <= 0) continue;

					var result = ReadTypedPropertyValue(element, propId);
					if (result != null)
						results.Add(result);
				}
				catch { }
			}

			if (results.Count == 0)
				return null;

			// Return single value if only one result, otherwise return array
			return results.Count == 1 ? results[0] : results;
		}

		// Resolves an M-Files placeholder to its actual typed value.
		// Instead of returning formatted strings, this fetches the raw typed
		// value from the M-Files property so NCalc parameters preserve their
		// native data types.
		internal static object GetTypedValue(ObjVerEx obj, string placeholder, string expandedText)
		{
			// Try direct resolution first
			int propId = ResolvePropertyIdFromPlaceholder(placeholder, obj.Vault);
			if (propId > 0)
			{
				var directRead = ReadTypedPropertyValue(obj, propId);
				// A null direct read falls back to parsing the engine's expanded text by the
				// property's data type.
				if (directRead != null)
					return directRead;

				// Fall back to parsing expanded text
				return ParseTextByPropertyDataType(obj.Vault, propId, expandedText);
			}

			// Last resort: parse the expanded text using auto-detection
			return ParseTextAutoDetect(expandedText);
		}

		// Extracts the property definition ID from a placeholder.
		// Matches: %PROPERTY_123% -> 123
		//          %PROPERTY_{guid}% -> resolved via GetPropertyDefIDByGUID
		//          %Base.PROPERTY_{guid}% -> same guid resolution
		private static int ResolvePropertyIdFromPlaceholder(string placeholder, Vault vault)
		{
			// Pattern 1: Direct numeric ID: %PROPERTY_123%
			var directMatch = Regex.Match(placeholder, @"%PROPERTY_(\d+)%$", RegexOptions.IgnoreCase);
			if (directMatch.Success && int.TryParse(directMatch.Groups[1].Value, out int directId))
				return directId;

			// Pattern 2: PROPERTY_{guid} - resolve via vault
			var guidMatch = Regex.Match(placeholder, @"PROPERTY_\{([^}]+)\}%$", RegexOptions.IgnoreCase);
			if (guidMatch.Success)
			{
				var guidOrAlias = guidMatch.Groups[1].Value;
				if (StringExtensions.IsGUID(guidOrAlias))
				{
					try
					{
						return vault.PropertyDefOperations.GetPropertyDefIDByGUID(guidOrAlias);
					}
					catch { return -1; }
				}
				else
				{
					return GetPropertyIdByAliasCached(vault, guidOrAlias);
				}
			}

			// Pattern 3: Final segment as direct PROPERTY_XX (no braces)
			var finalSegmentMatch = Regex.Match(placeholder, @"\.PROPERTY_(\d+)%$", RegexOptions.IgnoreCase);
			if (finalSegmentMatch.Success && int.TryParse(finalSegmentMatch.Groups[1].Value, out int finalSegmentId))
				return finalSegmentId;

			return -1;
		}

		// Resolves the actual data type of a property by its ID,
		// then parses the text representation into the correct native type.
		private static object ParseTextByPropertyDataType(Vault vault, int propertyId, string text)
		{
			try
			{
				var propDef = vault.PropertyDefOperations.GetPropertyDef(propertyId);
				return ParseTextByDataType(propDef.DataType, text);
			}
			catch
			{
				return text;
			}
		}

		// Parses a text string into a native C# type based on the M-Files data type.
		// This ensures NCalc receives properly typed parameters instead of strings.
		private static object ParseTextByDataType(MFDataType dataType, string text)
		{
			switch (dataType)
			{
				case MFDataType.MFDatatypeInteger:
				case MFDataType.MFDatatypeInteger64:
					if (long.TryParse(text, out var lng)) return lng;
					break;

				case MFDataType.MFDatatypeFloating:
					// Commas are turned into dots so decimal-comma text parses. For example, "3,5"
					// becomes 3.5; thousands separators are mis-parsed the same way.
					if (double.TryParse(text.Replace(',', '.'),
						System.Globalization.NumberStyles.Any,
						System.Globalization.CultureInfo.InvariantCulture, out var dbl)) return dbl;
					break;

				case MFDataType.MFDatatypeBoolean:
					if (bool.TryParse(text, out var bln)) return bln;
					// M-Files may display as "Yes"/"No"
					if (text.Equals("Yes", StringComparison.OrdinalIgnoreCase)) return true;
					if (text.Equals("No", StringComparison.OrdinalIgnoreCase)) return false;
					break;

				case MFDataType.MFDatatypeDate:
				case MFDataType.MFDatatypeTime:
				case MFDataType.MFDatatypeTimestamp:
					// Parse using the invariant culture
					if (DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
						System.Globalization.DateTimeStyles.None, out var dt)) return dt;
					break;
			}

			// Default: return as string
			return text;
		}

		// Auto-detect a text value's type when the property data type is unknown:
		// Tries double -> DateTime -> bool -> string.
		private static object ParseTextAutoDetect(string text)
		{
			// Number is tried first, so text like "2024" becomes a double and not a date.
			if (double.TryParse(text.Replace(',', '.'),
				System.Globalization.NumberStyles.Any,
				System.Globalization.CultureInfo.InvariantCulture, out var dbl))
				return dbl;

			if (DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
				System.Globalization.DateTimeStyles.None, out var dt))
				return dt;

			if (bool.TryParse(text, out var bln))
				return bln;

			return text;
		}

		// Looks up a property definition ID from its alias, caching results.
		// GetPropertyDefIDByAlias is a DB roundtrip that returns the same answer
		// every time for a given vault + alias pair, so caching eliminates repeated DB hits across documents in a batch.
		private static int GetPropertyIdByAliasCached(Vault vault, string alias)
		{
			// Cache hit - return without DB call
			lock (_aliasCacheLock)
			{
				// The lock is held only around dictionary access; two threads may both miss and
				// query the vault, and the last write wins with the same ID.
				if (_aliasCache.TryGetValue(alias, out int cached))
					return cached;
			}

			// Single DB lookup.  Errors are treated as "not found" (returns -1).
			try
			{
				int id = vault.PropertyDefOperations.GetPropertyDefIDByAlias(alias);
				lock (_aliasCacheLock) { _aliasCache[alias] = id; }
				return id;
			}
			catch
			{
				// Cache -1 so we don't retry unsuccessful alias lookups on every placeholder.
				lock (_aliasCacheLock) { _aliasCache[alias] = -1; }
				return -1;
			}
		}

		private static bool ContainsFileFunction(string expression)
		{
			foreach (var name in FileFunctionNames)
			{
				if (expression.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
					return true;
			}
			return false;
		}

		// Builds the file list of the object itself together with its identity and vault.
		internal static FileInfoList BuildFileInfoList(ObjVerEx obj)
		{
			var files = new List<FileInfo>();
			try
			{
				if (obj?.Info?.Files != null)
				{
					foreach (ObjectFile file in obj.Info.Files)
					{
						files.Add(new FileInfo { Id = file.ID, Name = file.Title, Extension = file.Extension });
					}
				}
			}
			catch { }

			var result = new FileInfoList(files);
			// Missing identity values fall back to type 0, ID 0 and version -1.
			result.ObjectType = obj?.ObjVer?.Type ?? 0;
			result.ObjectId = obj?.ObjVer?.ID ?? 0;
			result.ObjectVersion = obj?.ObjVer?.Version ?? -1;
			result.Vault = obj?.Vault;
			try
			{
				result.VaultGuid = obj?.Vault?.GetGUID()?.Trim('{', '}') ?? "";
			}
			catch { }
			return result;
		}

		// Rewrites a trailing %placeholder% argument of a file function to a [__FL#]
		// parameter holding the files of the objects the placeholder refers to.
		private static string PreProcessFileFunctionPlaceholders(string expression, ObjVerEx obj, Dictionary<string, object> parameters)
		{
			// The pattern only rewrites a placeholder that is the last argument before ')'; [^)]*?
			// stops at the first ')', so nested calls in earlier arguments are not matched.
			var pattern = new Regex(@"(file(?:count|id|ids|name|names|ext|extensions|link|links|weblink|weblinks)\s*\([^)]*?)(,\s*)?(%[^%]+%)\s*\)", RegexOptions.IgnoreCase);
			var flIndex = 0;

			return pattern.Replace(expression, match =>
			{
				var head = match.Groups[1].Value;
				var hasComma = match.Groups[2].Success;
				var placeholder = match.Groups[3].Value;
				try
				{
					var fileList = BuildFileInfoListFromLookup(obj, placeholder);
					if (fileList != null)
					{
						var paramName = $"__FL{flIndex++}";
						parameters[paramName] = fileList;
						var separator = hasComma ? ", " : "";
						// The matched whitespace before ')' is dropped and a comma is put back as
						// ", " only if one was present.
						return head + separator + "[" + paramName + "])";
					}
				}
				catch { }
				// On failure the original call text is kept unchanged; an empty lookup gives an
				// empty file list.
				return match.Value;
			});
		}

		// Builds a file list from all objects referenced by a lookup placeholder chain.
		internal static FileInfoList BuildFileInfoListFromLookup(ObjVerEx obj, string placeholder)
		{
			var match = Regex.Match(placeholder, @"^%(.+)%$");
			if (!match.Success)
				return null;

			var segments = SplitPlaceholderSegments(match.Groups[1].Value);
			if (segments == null || segments.Count == 0)
				return null;

			var targets = ResolveLookupTargets(obj, segments);
			if (targets == null)
				return null;

			var files = new List<FileInfo>();
			var vaultGuid = "";
			try
			{
				vaultGuid = obj?.Vault?.GetGUID()?.Trim('{', '}') ?? "";
			}
			catch { }

			foreach (var target in targets)
			{
				try
				{
					if (target?.Info?.Files == null)
						continue;

					var ownerType = target.ObjVer?.Type ?? 0;
					var ownerId = target.ObjVer?.ID ?? 0;
					var ownerVersion = target.ObjVer?.Version ?? -1;

					foreach (ObjectFile file in target.Info.Files)
					{
						files.Add(new FileInfo
						{
							Id = file.ID,
							Name = file.Title,
							Extension = file.Extension,
							OwnerObjectType = ownerType,
							OwnerObjectId = ownerId,
							OwnerObjectVersion = ownerVersion
						});
					}
				}
				catch { }
			}

			return new FileInfoList(files) { VaultGuid = vaultGuid, Vault = obj?.Vault };
		}

		// Follows a property chain and returns the objects referenced by the last segment.
		// Intermediate segments must be single-select lookups (first item is followed).
		// A property without a value on the way gives an empty list, not a failure (null).
		private static List<ObjVerEx> ResolveLookupTargets(ObjVerEx obj, List<string> segments)
		{
			try
			{
				var current = obj;
				for (int i = 0; i < segments.Count; i++)
				{
					int propId = ResolvePropertyId(current.Vault, segments[i]);
					if (propId <= 0)
						return null;

					if (!current.HasProperty(propId))
						return new List<ObjVerEx>();

					var propValue = current.GetProperty(propId);
					if (propValue == null || propValue.TypedValue.IsNULL() || propValue.TypedValue.IsUninitialized())
						return new List<ObjVerEx>();

					var dt = propValue.TypedValue.DataType;

					// Only the last segment may be multi-select; every earlier segment must be a
					// single-select lookup.
					if (i == segments.Count - 1)
					{
						if (dt == MFDataType.MFDatatypeLookup || dt == MFDataType.MFDatatypeMultiSelectLookup)
						{
							var lookups = propValue.TypedValue.GetValueAsLookups();
							if (lookups == null || lookups.Count == 0)
								return null;

							var targets = new List<ObjVerEx>();
							foreach (Lookup lkp in lookups)
							{
								targets.Add(new ObjVerEx(current.Vault, lkp.ObjectType, lkp.Item, lkp.Version));
							}
							return targets;
						}
						return null;
					}

					if (dt == MFDataType.MFDatatypeLookup)
					{
						var hopLookups = propValue.TypedValue.GetValueAsLookups();
						if (hopLookups == null || hopLookups.Count == 0)
							return null;

						// Lookups is 1-based: index 1 is the first referenced object, the only one
						// followed for an intermediate hop.
						var first = hopLookups[1];
						current = new ObjVerEx(current.Vault, first.ObjectType, first.Item, first.Version);
					}
					else
					{
						return null;
					}
				}
			}
			catch { }

			return null;
		}

		private static bool ContainsObjectGuidFunction(string expression)
		{
			foreach (var name in ObjectGuidFunctionNames)
			{
				if (expression.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
					return true;
			}
			return false;
		}

		// Returns the object's GUID without braces, or null if the object has no vault or version.
		private static string GetObjectGuid(ObjVerEx obj)
		{
			if (obj?.Vault == null || obj.ObjVer == null)
				return null;

			var objId = new ObjID();
			objId.SetIDs(obj.ObjVer.Type, obj.ObjVer.ID);
			return obj.Vault.ObjectOperations.GetObjectGUID(objId).Trim('{', '}');
		}

		// Rewrites a trailing %placeholder% argument of objectguid(s)(...) to a [__GL#]
		// parameter holding the GUIDs of the objects the placeholder refers to.
		private static string PreProcessObjectGuidPlaceholders(string expression, ObjVerEx obj, Dictionary<string, object> parameters)
		{
			var pattern = new Regex(@"(objectguids?\s*\([^)]*?)(,\s*)?(%[^%]+%)\s*\)", RegexOptions.IgnoreCase);
			var glIndex = 0;

			return pattern.Replace(expression, match =>
			{
				var head = match.Groups[1].Value;
				var hasComma = match.Groups[2].Success;
				var placeholder = match.Groups[3].Value;
				try
				{
					var keyMatch = Regex.Match(placeholder, @"^%(.+)%$");
					if (!keyMatch.Success)
						return match.Value;

					var segments = SplitPlaceholderSegments(keyMatch.Groups[1].Value);
					if (segments == null || segments.Count == 0)
						return match.Value;

					var targets = ResolveLookupTargets(obj, segments);
					if (targets != null)
					{
						var guids = new List<string>();
						foreach (var target in targets)
						{
							try
							{
								var guid = GetObjectGuid(target);
								if (guid != null)
									guids.Add(guid);
							}
							catch { }
						}

						var paramName = $"__GL{glIndex++}";
						// The list may be empty if no target GUID could be read, but the parameter
						// is still published.
						parameters[paramName] = guids;
						var separator = hasComma ? ", " : "";
						return head + separator + "[" + paramName + "])";
					}
				}
				catch { }
				return match.Value;
			});
		}

		private static bool ContainsObjectLinkFunction(string expression)
		{
			foreach (var name in ObjectLinkFunctionNames)
			{
				if (expression.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
					return true;
			}
			return false;
		}

		// Rewrites a trailing %placeholder% argument of objectlink(s)(...) to an [__OL#]
		// parameter holding the objects the placeholder refers to.
		private static string PreProcessObjectLinkPlaceholders(string expression, ObjVerEx obj, Dictionary<string, object> parameters)
		{
			var pattern = new Regex(@"(objectlinks?\s*\([^)]*?)(,\s*)?(%[^%]+%)\s*\)", RegexOptions.IgnoreCase);
			var olIndex = 0;

			return pattern.Replace(expression, match =>
			{
				var head = match.Groups[1].Value;
				var hasComma = match.Groups[2].Success;
				var placeholder = match.Groups[3].Value;
				try
				{
					var keyMatch = Regex.Match(placeholder, @"^%(.+)%$");
					if (!keyMatch.Success)
						return match.Value;

					var segments = SplitPlaceholderSegments(keyMatch.Groups[1].Value);
					if (segments == null || segments.Count == 0)
						return match.Value;

					var targets = ResolveLookupTargets(obj, segments);
					if (targets != null)
					{
						var paramName = $"__OL{olIndex++}";
						// The targets themselves are published, so the link function receives
						// ObjVerEx objects rather than IDs.
						parameters[paramName] = targets;
						var separator = hasComma ? ", " : "";
						return head + separator + "[" + paramName + "])";
					}
				}
				catch { }
				return match.Value;
			});
		}
	}
}
