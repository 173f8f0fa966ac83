using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace ElreRo.Desktop.IntelSearch
{
    /// <summary>
    /// Reads a reply body from /intel/search into the typed result. The body arrives from the
    /// network, so every element is read defensively: a wrong or missing element becomes a failed
    /// reply, never an exception.
    /// </summary>
    public static class IntelSearchReplyReader
    {
        /// <summary>The largest body read at all.</summary>
        public const int MaxBodyLength = 2_000_000;

        /// <summary>At most this many nodes are read.</summary>
        private const int MaxNodes = 100;

        /// <summary>One list holds at most this many values, extra values are not read.</summary>
        private const int MaxListValues = 1000;

        /// <summary>A joined value this long may have been cut off at the database.</summary>
        private const int PossiblyCutLength = 1000;

        /// <summary>A count above this cannot be real and is dropped rather than shown.</summary>
        private const int MaxCount = 1_000_000;

        public static IntelSearchReply Read(string body)
        {
            try
            {
                return ReadCore(body);
            }
            catch (Exception)
            {
                // A body this reader was not prepared for is a failed reply, never the
                // application falling over.
                return IntelSearchReply.Failed(FailureKind.Protocol);
            }
        }

        private static IntelSearchReply ReadCore(string? body)
        {
            if (string.IsNullOrWhiteSpace(body) || body!.Length > MaxBodyLength)
            {
                return IntelSearchReply.Failed(FailureKind.Protocol);
            }
            // The depth limit keeps a deeply nested body from being walked. A deeper body throws,
            // and Read turns that into a failed reply.
            using var document = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 32 });
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return IntelSearchReply.Failed(FailureKind.Protocol);
            }
            // An error member takes precedence over status, so a body carrying both is read as a
            // failure.
            if (Text(Prop(root, "error")) is { } error)
            {
                // Only the exact text "Invalid query" is a query fault. Any other error text is a
                // service fault.
                return IntelSearchReply.Failed(error == "Invalid query" ? FailureKind.BadQuery : FailureKind.Service);
            }
            string? status = Text(Prop(root, "status"));
            if (status == "error")
            {
                return IntelSearchReply.Failed(Text(Prop(root, "message")) == "Missing ECU query"
                    ? FailureKind.BadQuery : FailureKind.Service);
            }
            // A status that is absent or anything other than "ok" gives no assurance about the
            // rest of the body.
            if (status != "ok")
            {
                return IntelSearchReply.Failed(FailureKind.Protocol);
            }
            JsonElement outcome = Prop(root, "outcome");
            bool? found = null;
            // A missing or non-object outcome is allowed. Such a body falls through to result_type
            // handling with found still null.
            if (outcome.ValueKind == JsonValueKind.Object)
            {
                found = Flag(Prop(outcome, "found"));
                if (found is null)
                {
                    return IntelSearchReply.Failed(FailureKind.Protocol);
                }
                if (found == false)
                {
                    // A not-found reply keeps the service's reason, mapped through
                    // NotFoundReasons.
                    return IntelSearchReply.NotFound(null, NotFoundReasons.FromServer(Text(Prop(outcome, "reason"))));
                }
            }
            string? resultType = Text(Prop(root, "result_type"));
            IntelSearchReply reply;
            switch (resultType)
            {
                case "family_root":
                    reply = ReadFamilyRoot(root); break;
                case "ecu_model":
                    reply = ReadModelNodes(root); break;
                // Once an outcome object is present, found can only be true here, because a false
                // or unreadable found has already returned.
                case null when found.HasValue:
                    // A body that answers a question without naming its shape is still read as
                    // the standard search answer below; the outcome above was already checked.
                    reply = ReadStandard(root); break;
                // With neither result_type nor outcome, only a body that carries an ecu object is
                // accepted, so unrelated JSON cannot pass as a result.
                case null:
                    // No result_type and no outcome: only a body carrying an ecu object is read
                    // as a standard answer.
                    if (Prop(root, "ecu").ValueKind != JsonValueKind.Object)
                    {
                        return IntelSearchReply.Failed(FailureKind.Protocol);
                    }
                    reply = ReadStandard(root);
                    break;
                default:
                    return IntelSearchReply.Failed(FailureKind.Protocol);
            }
            return WithAccess(reply, Prop(root, "access"));
        }

        /// <summary>
        /// Carries the reply's access outcome onto a completed result. A reply without an
        /// access tier is left as it is.
        /// </summary>
        private static IntelSearchReply WithAccess(IntelSearchReply reply, JsonElement block)
        {
            // Failures and not-found replies carry no result, so access is attached only to a
            // completed result.
            if (reply.Kind != ReplyKind.Completed || reply.Result is null)
            {
                return reply;
            }
            IntelSearchAccess access = ReadAccess(block);
            // With no usable tier, the result keeps whatever access it was built with. The
            // builders in this reader always pass null.
            if (access.Tier == AccessTier.None)
            {
                return reply;
            }
            IntelSearchResult result = reply.Result;
            return IntelSearchReply.Completed(
                new IntelSearchResult(result.Matches, result.IsSample, result.Title, access), reply.Ticket);
        }

        /// <summary>The largest access answer read.</summary>
        public const int MaxAccessBodyLength = 4096;

        /// <summary>
        /// Reads the access answer of its own link. The block shape is the search reply's, so
        /// both callers read it the same way; a missing or malformed block is <see cref="IntelSearchAccess.None"/>,
        /// never a failure to report.
        /// </summary>
        public static IntelSearchAccess ReadAccessReply(string? body)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(body) || body!.Length > MaxAccessBodyLength)
                {
                    return IntelSearchAccess.None;
                }
                // Access answers are small and shallow, so both the size and depth limits here are
                // tighter than for search replies.
                using var document = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 8 });
                JsonElement root = document.RootElement;
                return root.ValueKind == JsonValueKind.Object ? ReadAccess(Prop(root, "access")) : IntelSearchAccess.None;
            }
            catch (Exception)
            {
                return IntelSearchAccess.None;
            }
        }

        /// <summary>
        /// The access block of an answer, read the same defensive way as everything else in a
        /// body. The shown software count may not exceed the total, so a broken block cannot
        /// make the screen present a missing part as all there is.
        /// </summary>
        internal static IntelSearchAccess ReadAccess(JsonElement block)
        {
            if (block.ValueKind != JsonValueKind.Object)
            {
                return IntelSearchAccess.None;
            }
            JsonElement tierValue = Prop(block, "tier");
            if (tierValue.ValueKind != JsonValueKind.String)
            {
                return IntelSearchAccess.None;
            }
            AccessTier tier = tierValue.GetString() switch
            {
                "full" => AccessTier.Full,
                "free" => AccessTier.Free,
                _ => AccessTier.None,
            };
            if (tier == AccessTier.None)
            {
                return IntelSearchAccess.None;
            }
            JsonElement swTotal = Prop(block, "sw_total");
            JsonElement swShown = Prop(block, "sw_shown");
            int totalSoftware = 0;
            int shownSoftware = 0;
            // Software counts are optional. If either one is present, both must be valid, so a
            // lone or broken count voids the whole access block instead of defaulting to zero.
            if (swTotal.ValueKind != JsonValueKind.Undefined || swShown.ValueKind != JsonValueKind.Undefined)
            {
                int? total = WholeNumber(swTotal);
                int? shown = WholeNumber(swShown);
                // A shown count above the total is refused. This stops a partial software list
                // from being presented as complete.
                if (total is null || shown is null || shown > total)
                {
                    return IntelSearchAccess.None;
                }
                totalSoftware = total.Value;
                shownSoftware = shown.Value;
            }
            int? freeLimit = null;
            int? freeLeft = null;
            int? freeResetIn = null;
            JsonElement limit = Prop(block, "free_limit");
            JsonElement left = Prop(block, "free_left");
            JsonElement reset = Prop(block, "free_resets_in");
            // The three free-allowance values form one set: any one present requires all three
            // valid, otherwise the access block is dropped.
            if (limit.ValueKind != JsonValueKind.Undefined || left.ValueKind != JsonValueKind.Undefined
                || reset.ValueKind != JsonValueKind.Undefined)
            {
                freeLimit = WholeNumber(limit);
                freeLeft = WholeNumber(left);
                freeResetIn = WholeNumber(reset);
                if (freeLimit is null || freeLeft is null || freeResetIn is null)
                {
                    return IntelSearchAccess.None;
                }
            }
            // Tokens are optional on their own. A missing or out-of-range value becomes null
            // without voiding the block.
            int? tokens = WholeNumber(Prop(block, "tokens"));
            JsonElement offer = Prop(block, "offer");
            string? offerCode = offer.ValueKind == JsonValueKind.String ? offer.GetString() : null;
            return new IntelSearchAccess(tier, totalSoftware, shownSoftware, tokens, offerCode,
                freeLimit, freeLeft, freeResetIn);
        }

        private static int? WholeNumber(JsonElement value)
        {
            if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out int number)
                || number < 0 || number > MaxCount)
            {
                return null;
            }
            return number;
        }

        /// <summary>The standard label/value reply of a search.</summary>
        private static IntelSearchReply ReadStandard(JsonElement root)
        {
            JsonElement query = Prop(root, "query");
            JsonElement ecu = Prop(root, "ecu");
            JsonElement references = Prop(root, "references");
            JsonElement intel = Prop(root, "intel");
            string? type = Text(Prop(query, "type_detected"));

            string? title = First(Text(Prop(query, "normalized")), Text(Prop(references, "part_number")),
                Text(Prop(references, "hw")), Text(Prop(references, "sw")), Text(Prop(ecu, "ecu_model")));

            var fields = new List<ResultField>();
            Add(fields, "Brand", Text(Prop(ecu, "brand")));
            Add(fields, "Type", Text(Prop(ecu, "ecu_cartype")));
            Add(fields, "ECU", Joined(Text(Prop(ecu, "ecu_type")), Text(Prop(ecu, "ecu_controller"))));
            Add(fields, "Manufacturer", Text(Prop(ecu, "manufacturer")));
            Add(fields, "ECU Family", Text(Prop(ecu, "ecu_family")));
            Add(fields, "ECU Model", Text(Prop(ecu, "ecu_model")));
            Add(fields, "Ref", Text(Prop(ecu, "ecu_manufactur_ref")));
            Add(fields, "PN", Text(Prop(references, "part_number")));
            Add(fields, "HW", Text(Prop(references, "hw")));
            Add(fields, "SW", Text(Prop(references, "sw")));
            // A software value equal to the HW reference is not repeated in the software list.
            string? reference = Text(Prop(references, "hw"));
            var lists = new List<ResultList>();
            var notes = new List<string>();
            MatchConfidence confidence = IntelSearchResultLabels.ConfidenceFromCode(Text(Prop(root, "confidence")));
            if (Flag(Prop(ecu, "multi_chassis")) == true)
            {
                notes.Add("Several chassis");
            }

            var software = new List<string>();
            var softwareMedia = new Dictionary<string, SoftwareMedia>(StringComparer.Ordinal);
            JsonElement groups = Prop(intel, "hw_distribution");
            if (groups.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement group in groups.EnumerateArray())
                {
                    string? sw = Text(Prop(group, "sw"));
                    // Each software value is listed once per group it appears in, and AddList
                    // removes duplicates afterward. Only the first group with media for a value
                    // supplies that media.
                    if (sw is not null && !string.Equals(sw, reference, StringComparison.Ordinal))
                    {
                        software.Add(sw);
                        var media = new SoftwareMedia(Text(Prop(group, "photo")),
                            Flag(Prop(group, "original_file")) == true);
                        if (!media.IsEmpty && !softwareMedia.ContainsKey(sw))
                        {
                            softwareMedia[sw] = media;
                        }
                    }
                    // The cap counts values added, so groups with no usable sw do not count toward
                    // it.
                    if (software.Count >= MaxListValues)
                    {
                        break;
                    }
                }
            }
            string? singleSw = Text(Prop(references, "sw"));
            // The single SW reference is a fallback, used only when the distribution gave no
            // software values.
            if (software.Count == 0 && singleSw is not null && !string.Equals(singleSw, reference, StringComparison.Ordinal))
            {
                software.Add(singleSw);
                var media = new SoftwareMedia(Text(Prop(references, "photo")), Flag(Prop(references, "original_file")) == true);
                if (!media.IsEmpty)
                {
                    softwareMedia[singleSw] = media;
                }
            }
            AddList(lists, "ECU Software Versions", software, null, softwareMedia);
            AddList(lists, "Compatible Vehicles", StringItems(Prop(ecu, "car_types")));

            // A reply with only a title and no fields, notes or lists is refused.
            if (fields.Count == 0 && notes.Count == 0 && lists.Count == 0)
            {
                // An ok reply still has to carry something. An empty one would read as a found
                // ECU with no information, which is not what was said.
                return IntelSearchReply.Failed(FailureKind.Protocol);
            }
            // The non-software rows of a hardware-part or SW-number result describe one ECU out
            // of what can be a long set sharing that reference; the software rows are the set.
            var softwareList = lists.FirstOrDefault(l => l.Kind == ResultListKind.Software);
            int softwareCount = softwareList?.Items.Count ?? 0;
            // The note appears only for hardware or part-number queries with more than one
            // software value. With a single value, the details and the list describe the same ECU.
            string? ecuNote = (type is "hw" or "pn") && softwareCount > 1
                ? "The details above describe one ECU with this reference. "
                  + "The software list covers every ECU that carries it."
                : null;
            var match = new IntelSearchMatch(title, fields, notes, lists, confidence,
                MatchLayout.Detail, IntelSearchResultLabels.HeadlineFor(type),
                IntelSearchResultLabels.SublineFor(type), null, ecuNote);
            return IntelSearchReply.Completed(new IntelSearchResult(new[] { match }, false, null, null));
        }

        /// <summary>
        /// An ECU family root: the device lists the family's models rather than one ECU.
        /// </summary>
        private static IntelSearchReply ReadFamilyRoot(JsonElement root)
        {
            JsonElement nodes = Prop(root, "nodes");
            string? subjectKind = Text(Prop(Prop(root, "query"), "type_detected"));
            var labels = new List<string>();
            var families = new List<string>();
            int seen = 0;
            int considered = 0;
            if (nodes.ValueKind == JsonValueKind.Array)
            {
                // The full array length is taken before Take(MaxNodes), so the total still
                // reflects nodes that were not read.
                seen = nodes.GetArrayLength();
                foreach (JsonElement node in nodes.EnumerateArray().Take(MaxNodes))
                {
                    considered++;
                    string? label = Text(Prop(node, "label"));
                    if (label is not null)
                    {
                        labels.Add(label);
                    }
                    string? family = Text(Prop(node, "family"));
                    if (family is not null)
                    {
                        families.Add(family);
                    }
                }
            }
            // Families and other data are ignored when no node has a label, because the model list
            // is what this layout shows.
            if (labels.Count == 0)
            {
                return IntelSearchReply.NotFound(null, NotFoundReason.FamilyRootNotFound);
            }
            // The title falls back to the first family seen, and then to a fixed text, so it is
            // never blank.
            string? title = First(Text(Prop(root, "title")), families.FirstOrDefault(), "ECU family");
            var fields = new List<ResultField>();
            string[] distinctFamilies = families.Distinct(StringComparer.Ordinal).ToArray();
            // A family field is shown only when every labelled node agrees on one family.
            if (distinctFamilies.Length == 1)
            {
                Add(fields, "ECU Family", distinctFamilies[0]);
            }
            MatchConfidence confidence = IntelSearchResultLabels.ConfidenceFromCode(Text(Prop(root, "confidence")));
            // The total is the larger of the sent count and the array length, so a low or missing
            // count cannot hide nodes that actually arrived.
            int total = Math.Max(Count(Prop(root, "count")) ?? 0, seen);
            // Nodes past MaxNodes were never read. They add to the shown total but not to the
            // model names. For example, count 140 with 100 nodes read gives beyond 40.
            int beyond = total - considered;
            var lists = new List<ResultList>();
            var modelList = labels.Distinct(StringComparer.Ordinal).ToList();
            // Beyond is measured against nodes considered, not distinct labels, so the total is
            // the distinct labels plus the unread nodes. Beyond is clamped at zero for the case
            // where fewer nodes were counted than read.
            lists.Add(new ResultList("ECU Models", modelList, modelList.Count + Math.Max(beyond, 0), false,
                ResultListKind.Models, null));
            var match = new IntelSearchMatch(title, fields, null, lists, confidence,
                MatchLayout.Explorer, IntelSearchResultLabels.HeadlineFor(subjectKind),
                IntelSearchResultLabels.SublineFor(subjectKind), null, null);
            return IntelSearchReply.Completed(new IntelSearchResult(new[] { match }, false, null, null));
        }

        /// <summary>
        /// Nodes of an ECU-model query: several manufacturer references were found.
        /// </summary>
        private static IntelSearchReply ReadModelNodes(JsonElement root)
        {
            JsonElement nodes = Prop(root, "nodes");
            string? title = Text(Prop(root, "title"));
            MatchConfidence confidence = IntelSearchResultLabels.ConfidenceFromCode(Text(Prop(root, "confidence")));
            var matches = new List<IntelSearchMatch>();
            if (nodes.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement node in nodes.EnumerateArray().Take(MaxNodes))
                {
                    if (node.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }
                    string? reference = Text(Prop(node, "manufacturer_ref"));
                    string? label = Text(Prop(node, "label"));
                    string? mTitle = First(label, reference, title);
                    var fields = new List<ResultField>();
                    // The reference is omitted when it already serves as the title.
                    AddUnless(fields, "Ref", reference, mTitle);
                    Add(fields, "Manufacturer", Text(Prop(node, "manufacturer")));
                    var lists = new List<ResultList>();
                    AddJoined(lists, fields, "PN", Text(Prop(node, "part_numbers")), Count(Prop(node, "pn_count")));
                    AddJoined(lists, fields, "HW", Text(Prop(node, "hw_versions")), Count(Prop(node, "hw_count")));
                    AddJoined(lists, fields, "SW", Text(Prop(node, "sw_versions")), Count(Prop(node, "sw_count")));
                    // A node with no title and nothing to show is skipped instead of shown as an
                    // empty row.
                    if (mTitle is null && fields.Count == 0 && lists.Count == 0)
                    {
                        continue;
                    }
                    matches.Add(new IntelSearchMatch(mTitle, fields, null, lists, confidence,
                        MatchLayout.Node, null, null, First(label, reference), null));
                }
            }
            // If nodes arrived but every one was unusable, the reply is treated the same as having
            // no nodes.
            if (matches.Count == 0)
            {
                return IntelSearchReply.NotFound(null, NotFoundReason.ModelNotFound);
            }
            return IntelSearchReply.Completed(new IntelSearchResult(matches, false, title, null));
        }

        /// <summary>
        /// A comma-separated reference string becomes a list. Where it gives no values, a count
        /// alone becomes one row.
        /// </summary>
        private static void AddJoined(List<ResultList> lists, List<ResultField> fields, string heading, string? joined, int? count)
        {
            ResultList? list = JoinedList(heading, joined, count);
            if (list is not null)
            {
                lists.Add(list);
            }
            else if (count is > 0)
            {
                // A count with no values to back it is still worth one row: the source has that
                // many of this species even where it sent no names for them.
                fields.Add(new ResultField(heading, count.Value.ToString(CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// Splits a joined string into its values. A string long enough to have been cut off may
        /// end in a broken value, which is dropped; without a count to say otherwise the list is
        /// marked as possibly incomplete.
        /// </summary>
        private static ResultList? JoinedList(string heading, string? joined, int? count)
        {
            if (joined is null)
            {
                return null;
            }
            // Blank pieces left by double commas or trailing commas are dropped before anything
            // else is counted.
            List<string> values = joined.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
            if (values.Count == 0)
            {
                return null;
            }
            int distinctCount = values.Distinct(StringComparer.Ordinal).Count();
            // Without a count, a joined string at the cut-off length is suspect. With a count, it
            // is only suspect when the count says more values exist than arrived. For example,
            // 1000 characters holding 80 distinct values with pn_count 80 is taken as whole, while
            // pn_count 95 marks it possibly cut.
            bool possiblyCut = joined.Length >= PossiblyCutLength && (count is null || count.Value > distinctCount);
            // A single value is never dropped, so a cut string still yields one row rather than
            // none, even if that row may be broken.
            if (possiblyCut && values.Count > 1)
            {
                values.RemoveAt(values.Count - 1);
            }
            // Duplicates are removed only after the possibly broken last value is gone. Otherwise
            // a cut fragment that happened to equal an earlier value would take that value with
            // it.
            List<string> distinct = values.Distinct(StringComparer.Ordinal).ToList();
            int total = Math.Max(count ?? 0, distinct.Count);
            // A count from the service already gives the true total, so the list is flagged as
            // possibly incomplete only when no count backs it.
            bool mayBeIncomplete = possiblyCut && count is null;
            return new ResultList(heading, distinct.Take(MaxListValues), Math.Max(total, 0), mayBeIncomplete,
                KindOf(heading), null);
        }

        private static void Add(List<ResultField> fields, string label, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                fields.Add(new ResultField(label, value!));
            }
        }

        /// <summary>Adds the field unless it only repeats the title.</summary>
        private static void AddUnless(List<ResultField> fields, string label, string? value, string? title)
        {
            if (string.Equals(value, title, StringComparison.Ordinal))
            {
                return;
            }
            Add(fields, label, value);
        }

        private static void AddList(List<ResultList> lists, string heading, IEnumerable<string> items, int? count = null,
            IReadOnlyDictionary<string, SoftwareMedia>? media = null)
        {
            // Duplicates are removed in the order first seen, so numbering follows the service's
            // order.
            List<string> values = items.Distinct(StringComparer.Ordinal).ToList();
            if (values.Count == 0)
            {
                return;
            }
            // The total never falls below the number of distinct values actually listed.
            lists.Add(new ResultList(heading, values, Math.Max(count ?? 0, values.Count), false, KindOf(heading), media));
        }

        /// <summary>
        /// Headings decide the list kind, so renaming a heading here changes how it is classified
        /// unless this method is changed to match.
        /// </summary>
        private static ResultListKind KindOf(string heading)
        {
            if (string.Equals(heading, "ECU Software Versions", StringComparison.Ordinal))
            {
                return ResultListKind.Software;
            }
            if (string.Equals(heading, "SW", StringComparison.Ordinal))
            {
                return ResultListKind.Software;
            }
            if (string.Equals(heading, "Compatible Vehicles", StringComparison.Ordinal))
            {
                return ResultListKind.Vehicles;
            }
            return ResultListKind.Plain;
        }

        /// <summary>The first value that is not blank, or nothing.</summary>
        private static string? First(params string?[] values) =>
            values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

        private static string? Joined(string? first, string? second)
        {
            // Each side is already trimmed and either null or non-blank, so the result has a
            // single space between two parts or is just one of them.
            if (first is null)
            {
                return second;
            }
            if (second is null)
            {
                return first;
            }
            return first + " " + second;
        }

        private static IEnumerable<string> StringItems(JsonElement array)
        {
            if (array.ValueKind != JsonValueKind.Array)
            {
                yield break;
            }
            int seen = 0;
            foreach (JsonElement item in array.EnumerateArray())
            {
                seen++;
                // Elements beyond the cap are not examined. Non-string elements count against the
                // cap too.
                if (seen > MaxListValues)
                {
                    break;
                }
                if (item.ValueKind == JsonValueKind.String && Text(item) is { } value)
                {
                    yield return value;
                }
            }
        }

        private static JsonElement Prop(JsonElement parent, string name)
        {
            // A missing parent or missing member becomes a default element of kind Undefined, so
            // chained lookups never throw.
            if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(name, out JsonElement value))
            {
                return default;
            }
            return value;
        }

        /// <summary>A string or number as trimmed text; blank or anything else is nothing.</summary>
        private static string? Text(JsonElement value)
        {
            string? text;
            switch (value.ValueKind)
            {
                case JsonValueKind.String:
                    text = value.GetString();
                    break;
                case JsonValueKind.Number:
                    // A number keeps its raw text exactly as sent, for example 0123 stays as
                    // written and is not reformatted.
                    text = value.GetRawText();
                    break;
                default:
                    return null;
            }
            text = text?.Trim();
            return string.IsNullOrEmpty(text) ? null : text;
        }

        /// <summary>A whole count, sent as a number or as digits in a string.</summary>
        private static int? Count(JsonElement value)
        {
            int number;
            if (value.ValueKind == JsonValueKind.Number)
            {
                if (!value.TryGetInt32(out number))
                {
                    return null;
                }
            }
            else if (value.ValueKind == JsonValueKind.String)
            {
                // NumberStyles.None accepts only digits, so signs, spaces and separators are all
                // refused.
                if (!int.TryParse(value.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out number))
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
            // The range check applies to both forms, so "-5" and values above MaxCount become
            // null.
            return number >= 0 && number <= MaxCount ? number : null;
        }

        /// <summary>A yes/no sent as a boolean, 1/0 or the strings "1", "0", "true", "false".</summary>
        private static bool? Flag(JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                case JsonValueKind.Number:
                    // Numbers outside int range, and fractions, are neither yes nor no.
                    if (value.TryGetInt32(out int number))
                    {
                        return number switch
                        {
                            1 => true,
                            0 => false,
                            _ => null,
                        };
                    }
                    return null;
                case JsonValueKind.String:
                    string? text = value.GetString();
                    // String matching is case-sensitive, so "True" is not accepted.
                    if (text == "1" || text == "true")
                    {
                        return true;
                    }
                    if (text == "0" || text == "false")
                    {
                        return false;
                    }
                    return null;
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// One label/value part of the result; shown in the order it was added.
    /// </summary>
    public sealed class ResultField
    {
        public ResultField(string label, string value)
        {
            Label = label ?? string.Empty;
            Value = value ?? string.Empty;
        }

        public string Label { get; }

        public string Value { get; }
    }

    /// <summary>
    /// What the service holds for one software: a photo and whether an original file exists.
    /// A photo identifier that is not valid is dropped.
    /// </summary>
    public sealed class SoftwareMedia
    {
        public SoftwareMedia(string? photoId, bool hasOriginalFile)
        {
            // An invalid photo identifier is stored as empty, and HasPhoto is then false.
            PhotoId = EcuPhotoId.IsValid(photoId) ? photoId! : string.Empty;
            HasOriginalFile = hasOriginalFile;
        }

        /// <summary>
        /// The database-generated image identifier, or empty when there is no photo.
        /// </summary>
        public string PhotoId { get; }

        /// <summary>Whether the server holds an original file for this software.</summary>
        public bool HasOriginalFile { get; }

        public bool HasPhoto => PhotoId.Length > 0;

        public bool IsEmpty => !HasPhoto && !HasOriginalFile;

        public static SoftwareMedia None { get; } = new SoftwareMedia(null, false);
    }

    /// <summary>
    /// One value of a list, numbered by its place in the list on the screen, with whatever
    /// photo and original file the service holds for it. Only software values carry any.
    /// </summary>
    public sealed class ResultEntry
    {
        public ResultEntry(int number, string value, SoftwareMedia? media = null)
        {
            Number = number;
            Value = value ?? string.Empty;
            Media = media ?? SoftwareMedia.None;
        }

        /// <summary>Position in the list, from 1 in the order the service returned.</summary>
        public int Number { get; }

        public string Value { get; }

        /// <summary>The number as it is printed, a hyphen after it.</summary>
        public string NumberText => Number + "-";

        public SoftwareMedia Media { get; }

        public bool HasPhoto => Media.HasPhoto;

        public bool HasOriginalFile => Media.HasOriginalFile;

        public string PhotoHint =>
            HasPhoto ? "Photo of this ECU" : "No photo for this software yet";

        public string OriginalFileHint =>
            HasOriginalFile ? "Original file available" : "No original file for this software yet";
    }

    /// <summary>
    /// One labelled list as shown: software versions, models, vehicles ...
    /// </summary>
    public sealed class ResultList
    {
        public ResultList(string heading, IEnumerable<string>? items, int total = 0, bool mayBeIncomplete = false,
            ResultListKind kind = ResultListKind.Plain, IReadOnlyDictionary<string, SoftwareMedia>? media = null)
        {
            Heading = heading ?? string.Empty;
            // Null items are removed here, so numbering in Entries has no gaps.
            Items = (items ?? Enumerable.Empty<string>()).Where(i => i is not null).ToArray();
            // Keyed by the text the item is printed under; only values that belong to software
            // keep anything here, and an empty record is none at all.
            Media = media is null
                ? new Dictionary<string, SoftwareMedia>(StringComparer.Ordinal)
                : media.Where(p => p.Key is not null && p.Value is not null && !p.Value.IsEmpty)
                    .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            Entries = Items.Select((value, index) => new ResultEntry(index + 1, value, MediaOf(value))).ToArray();
            // The total is at least the item count, even if a caller passes a smaller or negative
            // value.
            Total = Math.Max(Math.Max(total, 0), Items.Count);
            MayBeIncomplete = mayBeIncomplete;
            // An undefined enum value falls back to Plain so the view always gets a known kind.
            Kind = Enum.IsDefined(typeof(ResultListKind), kind) ? kind : ResultListKind.Plain;
        }

        public string Heading { get; }

        public ResultListKind Kind { get; }

        public IReadOnlyList<string> Items { get; }

        /// <summary>
        /// The same values as <see cref="Items"/>, each with its place in the list, for the
        /// view that prints its own number before each value.
        /// </summary>
        public IReadOnlyList<ResultEntry> Entries { get; }

        /// <summary>
        /// What the service holds for a value's software: its photo and whether an original
        /// file was uploaded. Values with no media are simply not in here.
        /// </summary>
        public IReadOnlyDictionary<string, SoftwareMedia> Media { get; }

        /// <summary>What the service holds for this exact value, or nothing.</summary>
        public SoftwareMedia MediaOf(string? value) =>
            value is not null && Media.TryGetValue(value, out SoftwareMedia? media) ? media : SoftwareMedia.None;

        /// <summary>All the items as one line for the copy action.</summary>
        public string ItemsText => string.Join(", ", Items);

        public int Total { get; }

        public bool MayBeIncomplete { get; }

        /// <summary>
        /// Whether each value in the list is itself what a new search is for: the software
        /// values inside a result, the models of a family.
        /// </summary>
        public bool IsSearchable => Kind is ResultListKind.Software or ResultListKind.Models;

        public string HeadingText => IntelSearchTexts.ListHeading(Heading, Items.Count, Total, MayBeIncomplete);
    }
}
