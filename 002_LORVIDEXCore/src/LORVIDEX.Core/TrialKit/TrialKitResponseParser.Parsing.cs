/*
 * Classifies raw TrialKit response text as empty, non-JSON, a vendor error or ordinary JSON, then
 * offers lookups that search the parsed token tree for the values later workflow steps need. Most
 * lookups follow no fixed path. They walk every object depth-first, parent before children,
 * through FlattenObjects, EnumerateObjects or a private recursive collector, and take the first or
 * best match by property name, so results depend on document order. A second group reads fixed
 * top-level keys such as field_value_list, study_list, int_id or st_id and falls back to null, an
 * empty list or a placeholder when the shape differs. The class keeps no fields, and
 * TrialKitSchedule and TrialKitReadbackCheck handle date parsing and file-evidence matching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LORVIDEX.Core.Edc;

namespace LORVIDEX.Core.TrialKit
{
    /// <summary>
    /// Interprets TrialKit JSON read/write responses and walks them for the values the workflow needs.
    /// </summary>
    public sealed class TrialKitResponseParser : ITrialKitResponseParser
    {
        /// <summary>
        /// Classifies a body in order: blank text becomes EmptyBody with no token; text Json.NET
        /// cannot parse becomes NonJsonText, with the raw body kept as a string token; a root
        /// object whose error property is present and not JSON null becomes VendorError; anything
        /// else is Json. For example {"error":null} and [{"error":"x"}] both come back as Json,
        /// because only the root object is checked.
        /// </summary>
        public TrialKitResponseEnvelope InterpretBody(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return new TrialKitResponseEnvelope { Kind = TrialKitResponseBodyKind.EmptyBody };
            }

            JToken token;
            try
            {
                token = JToken.Parse(body);
            }
            catch
            {
                return new TrialKitResponseEnvelope
                {
                    Kind = TrialKitResponseBodyKind.NonJsonText,
                    Token = new JValue(body),
                };
            }

            // The JObject indexer matches names case-sensitively, so Error is not detected. An
            // empty-string error still counts because its type is String, and an object-valued
            // error is reported as its JSON text.
            if (token is JObject obj && obj["error"] is JToken errToken && errToken.Type != JTokenType.Null)
            {
                return new TrialKitResponseEnvelope
                {
                    Kind = TrialKitResponseBodyKind.VendorError,
                    Token = token,
                    VendorErrorText = errToken.ToString(),
                };
            }

            return new TrialKitResponseEnvelope
            {
                Kind = TrialKitResponseBodyKind.Json,
                Token = token,
            };
        }

        /// <summary>
        /// Lazily yields every object in pre-order: the token itself if it is an object, then the
        /// objects under each child. A property's single child is its value, so plain recursion
        /// reaches objects inside properties and arrays alike. For {"a":{"b":{}},"c":[{}]} the
        /// order is root, a, b, then the array item. A null root yields nothing.
        /// </summary>
        public IEnumerable<JObject> FlattenObjects(JToken token)
        {
            if (token == null)
            {
                yield break;
            }

            if (token is JObject single)
            {
                yield return single;
            }

            foreach (var child in token.Children())
            {
                foreach (var inner in FlattenObjects(child))
                {
                    yield return inner;
                }
            }
        }

        /// <summary>
        /// Depth-first walk over every JSON object (root and all nested containers, including
        /// objects inside arrays that are wrapped in properties).
        /// </summary>
        public IEnumerable<JObject> EnumerateObjects(JToken token)
        {
            if (token == null)
            {
                yield break;
            }

            if (token is JObject self)
            {
                yield return self;
            }

            // Properties are unwrapped to their values and other children are recursed into
            // directly, which visits objects in the same pre-order as FlattenObjects.
            foreach (var child in token.Children())
            {
                if (child is JProperty p)
                {
                    foreach (var sub in EnumerateObjects(p.Value))
                    {
                        yield return sub;
                    }

                    continue;
                }

                foreach (var sub in EnumerateObjects(child))
                {
                    yield return sub;
                }
            }
        }

        /// <summary>
        /// Yields, in FlattenObjects order, each non-null scalar stored under a property whose name
        /// equals propertyName ignoring case. A matching name that holds an object or array is
        /// skipped, but the outer walk still visits any objects inside it.
        /// </summary>
        private IEnumerable<JValue> FindValuesByName(JToken token, string propertyName)
        {
            foreach (var obj in FlattenObjects(token))
            {
                foreach (var prop in obj.Properties())
                {
                    if (!string.Equals(prop.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (prop.Value is JValue scalar && scalar.Type != JTokenType.Null)
                    {
                        yield return scalar;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the text of the first match, or null when there is none; numbers and booleans
        /// come back as their ToString text. Later occurrences are never consulted, so a caller
        /// that rejects the first value gets no fallback.
        /// </summary>
        public string FindFirstStringValue(JToken token, string propertyName)
        {
            foreach (var val in FindValuesByName(token, propertyName))
            {
                return val.ToString();
            }

            return null;
        }

        /// <summary>
        /// Returns the element count of the first array met depth-first, or -1 for a null token or
        /// one holding no array. An empty array returns 0 and ends the search, since 0 passes the n
        /// &gt;= 0 test. For {"a":{"b":[1,2]},"c":[]} the result is 2, because a is walked before
        /// c.
        /// </summary>
        public int FirstArrayCount(JToken token)
        {
            if (token == null)
            {
                return -1;
            }

            if (token is JArray arr)
            {
                return arr.Count;
            }

            foreach (var child in token.Children())
            {
                var n = FirstArrayCount(child is JProperty prop ? prop.Value : child);
                if (n >= 0)
                {
                    return n;
                }
            }

            return -1;
        }

        public List<TrialKitPayloadLeaf> CollectPayloadLeaves(JToken token)
        {
            var leaves = new List<TrialKitPayloadLeaf>();
            CollectPayloadLeavesCore(token, 0, null, leaves);
            return leaves;
        }

        /// <summary>
        /// Only objects produce leaves: a root array or scalar yields nothing, and array items that
        /// are scalars or nested arrays are ignored. For {"a":1,"rows":[{"b":2}]} the leaves are
        /// a=1 at depth 0 with no group and b=2 at depth 1 with group rows[0].
        /// </summary>
        private static void CollectPayloadLeavesCore(JToken token, int depth, string arrayGroup, List<TrialKitPayloadLeaf> leaves)
        {
            // Recursion stops past depth 6 or once 200 leaves exist. The cap is checked only when
            // a call starts, so every scalar of an object already being walked is added.
            if (leaves.Count >= 200 || token == null || depth > 6)
            {
                return;
            }

            if (token is JObject obj)
            {
                foreach (var prop in obj.Properties())
                {
                    if (prop.Value is JValue scalar)
                    {
                        if (scalar.Type != JTokenType.Null)
                        {
                            leaves.Add(new TrialKitPayloadLeaf
                            {
                                Name = prop.Name,
                                Value = scalar.ToString(),
                                Depth = depth,
                                ArrayGroup = arrayGroup,
                            });
                        }
                    }
                    else if (prop.Value is JArray array)
                    {
                        var i = 0;
                        foreach (var item in array)
                        {
                            // Each array item is labelled with the property name and its index,
                            // and that label replaces any outer group for everything beneath the
                            // item.
                            CollectPayloadLeavesCore(item, depth + 1, prop.Name + "[" + i + "]", leaves);
                            i++;
                        }
                    }
                    else
                    {
                        // Nested objects inherit the current group, so a leaf inside
                        // rows[0].detail still reports rows[0].
                        CollectPayloadLeavesCore(prop.Value, depth + 1, arrayGroup, leaves);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a one-line summary. Scrub runs before truncation, so the 1500-character limit
        /// bounds the scrubbed text. An array reports its count and only its first item; an empty
        /// array gives "0 item(s). First: " without calling scrub. Any other token reports how many
        /// objects FlattenObjects finds and the whole compact body, so a NonJsonText token shows 0
        /// object(s).
        /// </summary>
        public string DescribeToken(JToken token, Func<string, string> scrub)
        {
            if (token == null)
            {
                return "(empty response)";
            }

            if (token is JArray arr)
            {
                var preview = arr.Count > 0
                    ? scrub(arr[0].ToString(Formatting.None))
                    : "";
                return $"{arr.Count} item(s). First: {Truncate(preview, 1500)}";
            }

            var objCount = FlattenObjects(token).Count();
            return $"{objCount} object(s). Body: {Truncate(scrub(token.ToString(Formatting.None)), 1500)}";
        }

        /// <summary>
        /// Returns the first object in FlattenObjects order that holds a string property meeting
        /// two tests: its trimmed value equals emrId ignoring case, and its lowercased name
        /// contains profile, sub or id. An id stored as a JSON number is never compared. The name
        /// test is a substring test, so a name such as valid qualifies. A null emrId is searched as
        /// an empty string.
        /// </summary>
        public JObject FindSubjectRecord(JToken subjects, string emrId)
        {
            var wanted = (emrId ?? string.Empty).Trim();
            foreach (var obj in FlattenObjects(subjects))
            {
                foreach (var prop in obj.Properties())
                {
                    if (!(prop.Value is JValue pv) || pv.Type != JTokenType.String)
                    {
                        continue;
                    }

                    if (!string.Equals(pv.ToString().Trim(), wanted, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var pl = prop.Name.ToLowerInvariant();
                    if (pl.Contains("profile") || pl.Contains("sub") || pl.Contains("id"))
                    {
                        return obj;
                    }
                }
            }

            return null;
        }

        public List<TrialKitSiteRecord> TryExtractSiteRecords(JToken payload)
        {
            // Each visited object, wrappers and nested objects included, is judged on its own, so
            // one payload can yield several records. For {"site_id":12,"site_name":"North"} the
            // result is key 12, number null, name North. An object carrying only id and status is
            // skipped, because it needs a number or a name besides the key.
            var sites = new List<TrialKitSiteRecord>();

            // a site list is an array of objects that each carry the site's
            // identifying fields as flat scalars (so FlattenObjects visits
            // every one of them).
            foreach (var obj in FlattenObjects(payload))
            {
                string key = null;
                string number = null;
                string name = null;

                foreach (var prop in obj.Properties())
                {
                    // Nested containers, JSON nulls and values blank after trimming never fill a
                    // slot.
                    if (!(prop.Value is JValue scalar) || scalar.Type == JTokenType.Null)
                    {
                        continue;
                    }

                    var value = scalar.ToString().Trim();
                    if (value.Length == 0)
                    {
                        continue;
                    }

                    var pname = prop.Name.ToLowerInvariant();

                    // The slots are tried in order, and the first qualifying property fills each
                    // one. The continue statements stop one property from filling two slots. Once
                    // the key is set, a second key-like name such as id matches neither later test
                    // and is dropped.
                    if (key == null && (pname == "site_id" || pname == "curr_site_id" || pname == "siteid" || pname == "id"))
                    {
                        key = value;
                        continue;
                    }

                    // Any name containing number qualifies here, as do the listed exact names; the
                    // name slot below is likewise a substring test.
                    if (number == null && (pname.Contains("number") || pname == "site_no" || pname == "siteno" || pname == "site_num" || pname == "site_id_no"))
                    {
                        number = value;
                        continue;
                    }

                    if (name == null && pname.Contains("name"))
                    {
                        name = value;
                    }
                }

                if (key == null || (number == null && name == null))
                {
                    continue;
                }

                sites.Add(new TrialKitSiteRecord
                {
                    SiteKey = key,
                    SiteNumber = number,
                    SiteName = name,
                });
            }

            return sites;
        }

        /// <summary>
        /// Takes the first vd_field anywhere in the record and accepts it only if it parses as a
        /// positive 64-bit integer. The trimmed text is returned rather than the parsed number, so
        /// 007 stays 007. Values such as 0, -3, 12.5 or blank give null, and no later occurrence is
        /// tried.
        /// </summary>
        public string TryExtractVisitDateFieldId(JToken record)
        {
            var raw = FindFirstStringValue(record, "vd_field");
            if (!string.IsNullOrWhiteSpace(raw) && long.TryParse(raw.Trim(), out var fld) && fld > 0)
            {
                return raw.Trim();
            }

            return null;
        }

        /// <summary>
        /// Finds the first object whose _uid_ text, trimmed, equals fieldId ignoring case, and
        /// returns its trimmed fname. Both names are looked up case-sensitively and both must be
        /// present. An fname that is blank or JSON null, whose text is empty, does not stop the
        /// search, so a later object with the same _uid_ can still supply the name.
        /// </summary>
        public string TryExtractFieldObjectName(JToken record, string fieldId)
        {
            var wanted = (fieldId ?? string.Empty).Trim();
            if (wanted.Length == 0)
            {
                return null;
            }

            foreach (var obj in FlattenObjects(record))
            {
                var sibUid = obj["_uid_"];
                var fname = obj["fname"];
                if (sibUid != null && fname != null
                    && string.Equals(sibUid.ToString().Trim(), wanted, StringComparison.OrdinalIgnoreCase))
                {
                    var nm = fname.ToString().Trim();
                    if (nm.Length > 0)
                    {
                        return nm;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Keys are tried in priority order across the whole record, so a form_name nested deep
        /// inside beats a top-level frm_name. Only the first occurrence of each key is read; if it
        /// is whitespace, the next key is tried.
        /// </summary>
        public string TryExtractFormName(JToken record)
        {
            string[] formNameKeys =
            {
                "form_name", "frm_name", "formname", "form_title",
            };

            foreach (var key in formNameKeys)
            {
                var v = FindFirstStringValue(record, key);
                if (!string.IsNullOrWhiteSpace(v))
                {
                    return v.Trim();
                }
            }

            return null;
        }

        public string TryExtractFieldLabel(JToken record, string fieldId)
        {
            if (string.IsNullOrWhiteSpace(fieldId))
            {
                return null;
            }

            var fldId = fieldId.Trim();

            // a field record is a flat object whose fld_id matches; its display
            // prompt lives under one of the label-like keys, checked in order.
            foreach (var obj in FlattenObjects(record))
            {
                // An object counts as the field's record when fld_id, field_id or fldid, matched
                // ignoring case, holds a non-null scalar equal to the trimmed id.
                var isField = false;
                foreach (var prop in obj.Properties())
                {
                    var pname = prop.Name.ToLowerInvariant();
                    if (pname == "fld_id" || pname == "field_id" || pname == "fldid")
                    {
                        if (prop.Value is JValue pv &&
                            pv.Type != JTokenType.Null &&
                            string.Equals(pv.ToString().Trim(), fldId, StringComparison.OrdinalIgnoreCase))
                        {
                            isField = true;
                            break;
                        }
                    }
                }

                if (!isField)
                {
                    continue;
                }

                // Labels are tried in this key order within the matching object, and only
                // non-empty JSON strings qualify. For {"fld_id":"42","fld_name":"AGE","label":"Age
                // at visit"} the result is Age at visit, since label comes before fld_name. A
                // matching object with no usable label lets the walk go on to later objects.
                string[] labelKeys =
                {
                    "fld_label", "field_label", "label", "fld_text", "field_text", "question", "fld_name", "field_name",
                };

                foreach (var labelKey in labelKeys)
                {
                    foreach (var prop in obj.Properties())
                    {
                        if (!string.Equals(prop.Name, labelKey, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        if (prop.Value is JValue pv && pv.Type == JTokenType.String)
                        {
                            var text = pv.ToString().Trim();
                            if (text.Length > 0)
                            {
                                return text;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Reads int_id from the top level only, case-sensitively, and trims it. A JSON null there
        /// gives an empty string rather than null.
        /// </summary>
        public string GetRecordIntervalId(JToken record)
        {
            if (!(record is JObject recObj) || recObj["int_id"] == null)
            {
                return null;
            }

            return recObj["int_id"].ToString().Trim();
        }

        /// <summary>
        /// Searches the top-level field_value_list for the first entry whose trimmed fld_id equals
        /// fieldId ignoring case. The fieldId argument is not trimmed, so surrounding spaces
        /// prevent a match. If the list is an object, its children are properties and nothing
        /// matches.
        /// </summary>
        public string FindSavedFieldValue(JToken record, string fieldId)
        {
            string value = null;
            var fieldList = (record as JObject)?["field_value_list"];
            if (fieldList != null)
            {
                foreach (var item in fieldList.Children())
                {
                    if (item is JObject fv &&
                        fv["fld_id"] != null &&
                        string.Equals(fv["fld_id"].ToString().Trim(), fieldId, StringComparison.OrdinalIgnoreCase))
                    {
                        // A missing fld_value yields null, while a JSON null yields an empty
                        // string.
                        value = fv["fld_value"] != null ? fv["fld_value"].ToString() : null;
                        break;
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Copies every field_value_list entry that has fld_id, in list order with duplicates kept.
        /// Unlike FindSavedFieldValue, a missing value becomes an empty string, and a missing
        /// fld_name becomes null.
        /// </summary>
        public List<TrialKitSavedFieldEntry> GetSavedFieldEntries(JToken record)
        {
            var entries = new List<TrialKitSavedFieldEntry>();
            var fieldList = (record as JObject)?["field_value_list"];
            if (fieldList != null)
            {
                foreach (var item in fieldList.Children())
                {
                    if (item is JObject fv && fv["fld_id"] != null)
                    {
                        entries.Add(new TrialKitSavedFieldEntry
                        {
                            FieldId = fv["fld_id"].ToString().Trim(),
                            FieldName = fv["fld_name"] != null ? fv["fld_name"].ToString() : null,
                            FieldValue = fv["fld_value"] != null ? fv["fld_value"].ToString() : string.Empty
                        });
                    }
                }
            }
            return entries;
        }

        /// <summary>
        /// Returns form_status untrimmed, or unknown when the token is not an object or the
        /// property is absent.
        /// </summary>
        public string GetFormStatusOrUnknown(JToken saved)
        {
            if (!(saved is JObject savedObj) || savedObj["form_status"] == null)
            {
                return "unknown";
            }

            return savedObj["form_status"].ToString();
        }

        /// <summary>
        /// Follows the same rule as TryExtractVisitDateFieldId: the first pk_id anywhere must parse
        /// as a positive 64-bit integer, its trimmed text is returned, and anything else gives
        /// null.
        /// </summary>
        public string TryExtractCreatedRecordId(JToken created)
        {
            // scan the whole write response for pk_id rather than a fixed path.
            var pk = FindFirstStringValue(created, "pk_id");
            if (!string.IsNullOrWhiteSpace(pk) && long.TryParse(pk.Trim(), out var id) && id > 0)
            {
                return pk.Trim();
            }

            return null;
        }

        /// <summary>
        /// Returns the largest matching trans_id as text, or null when no row matches. The running
        /// value starts at -1 and only strictly larger ids replace it, so negative ids are never
        /// returned. With rows trans_id 5/form_id F1 and trans_id 9/form_id f1, formId F1 gives 9,
        /// since the form comparison ignores case and surrounding spaces.
        /// </summary>
        public string NewestTransId(JToken records, string formId)
        {
            // walk every object; any carrying a trans_id and the wanted form_id
            // contributes, and we keep the highest trans_id seen.
            long newest = -1;
            CollectNewestTransIdForForm(records, formId, ref newest);
            return newest < 0 ? null : newest.ToString();
        }

        /// <summary>
        /// A row is any object with trans_id and form_id as direct properties, and its trans_id
        /// must parse as a long. The walk enters every child, property values included, and carries
        /// the running maximum through the ref parameter.
        /// </summary>
        private static void CollectNewestTransIdForForm(JToken token, string formId, ref long newest)
        {
            if (token is JObject obj)
            {
                var transToken = obj["trans_id"];
                var formToken = obj["form_id"];
                if (transToken != null && formToken != null)
                {
                    var rowForm = formToken.ToString().Trim();
                    if (string.Equals(rowForm, (formId ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase) &&
                        long.TryParse(transToken.ToString(), out var tid) &&
                        tid > newest)
                    {
                        newest = tid;
                    }
                }
            }

            foreach (var child in token.Children())
            {
                CollectNewestTransIdForForm(child is JProperty prop ? prop.Value : child, formId, ref newest);
            }
        }

        /// <summary>
        /// Gathers each matching row as a pair of trans_id and interval id, in document order,
        /// unsorted and with duplicates kept. Unlike NewestTransId, it also includes negative
        /// trans_ids.
        /// </summary>
        public List<KeyValuePair<long, string>> CollectRecordStubsForForm(JToken records, string formId)
        {
            var stubs = new List<KeyValuePair<long, string>>();
            CollectRecordStubsForFormCore(records, formId, stubs);
            return stubs;
        }

        private static void CollectRecordStubsForFormCore(JToken token, string formId, List<KeyValuePair<long, string>> stubs)
        {
            if (token is JObject obj)
            {
                var transToken = obj["trans_id"];
                var formToken = obj["form_id"];
                if (transToken != null && formToken != null)
                {
                    var rowForm = formToken.ToString().Trim();
                    if (string.Equals(rowForm, (formId ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase) &&
                        long.TryParse(transToken.ToString(), out var tid))
                    {
                        var intIdToken = obj["int_id"];
                        // A missing, blank or JSON-null int_id is stored as null.
                        string intId = intIdToken == null || string.IsNullOrWhiteSpace(intIdToken.ToString())
                            ? null
                            : intIdToken.ToString().Trim();
                        stubs.Add(new KeyValuePair<long, string>(tid, intId));
                    }
                }
            }

            foreach (var child in token.Children())
            {
                CollectRecordStubsForFormCore(child is JProperty prop ? prop.Value : child, formId, stubs);
            }
        }

        public List<TrialKitScheduledForm> ExtractScheduledForms(JToken schedule)
        {
            var entries = new List<TrialKitScheduledForm>();
            CollectScheduledForms(schedule, entries);
            return entries;
        }

        private static void CollectScheduledForms(JToken token, List<TrialKitScheduledForm> entries)
        {
            // Any object with both int_id and form_list counts as an interval. The walk still
            // descends into it afterwards, so interval-shaped objects nested inside are collected
            // too.
            if (token is JObject obj)
            {
                var intIdToken = obj["int_id"];
                var formListToken = obj["form_list"];
                if (intIdToken != null && formListToken != null)
                {
                    var intervalId = intIdToken.ToString().Trim();
                    var intervalName = obj["int_name"] != null ? obj["int_name"].ToString() : null;

                    // the interval's own start/end date range.
                    DateTime intervalStart;
                    DateTime intervalEnd;
                    // The window comes only from the interval object's direct date values; dates
                    // on its forms do not widen it.
                    var intervalHasRange = TryCollectDateRange(obj, out intervalStart, out intervalEnd);

                    foreach (var formEntry in formListToken.Children())
                    {
                        // If form_list is an object rather than an array, its children are
                        // properties, so no forms are read.
                        if (!(formEntry is JObject fo) || fo["form_id"] == null)
                        {
                            continue;
                        }

                        var formStatus = 0;
                        // A missing or non-integer form_status becomes 0.
                        if (fo["form_status"] != null && !int.TryParse(fo["form_status"].ToString(), out formStatus))
                        {
                            formStatus = 0;
                        }

                        // the earliest date on the form entry itself.
                        var hasFormRange = TryCollectDateRange(fo, out var formStart, out var formEnd);

                        // RecordDate takes the earliest date found directly on the form entry, and
                        // the latest is unused. Window bounds stay null when the interval has no
                        // readable date.
                        entries.Add(new TrialKitScheduledForm
                        {
                            IntervalId = intervalId,
                            IntervalName = intervalName,
                            FormId = fo["form_id"].ToString().Trim(),
                            FormStatus = formStatus,
                            WindowStart = intervalHasRange ? intervalStart : null,
                            WindowEnd = intervalHasRange ? intervalEnd : null,
                            RecordDate = hasFormRange ? formStart : null,
                        });
                    }
                }
            }

            foreach (var child in token.Children())
            {
                CollectScheduledForms(child is JProperty prop ? prop.Value : child, entries);
            }
        }

        /// <summary>
        /// Tracks the earliest and latest parseable date among the object's direct scalar values
        /// and returns whether it found any. With none, start is left at DateTime.MaxValue and end
        /// at DateTime.MinValue; a single accepted value gives start equal to end.
        /// </summary>
        private static bool TryCollectDateRange(JObject obj, out DateTime start, out DateTime end)
        {
            start = DateTime.MaxValue;
            end = DateTime.MinValue;
            foreach (var child in obj)
            {
                if (!(child.Value is JValue v) || v.Type == JTokenType.Null)
                {
                    continue;
                }

                var s = v.ToString();
                // Values that parse as whole numbers, such as int_id or form_status, are skipped
                // before date parsing.
                if (long.TryParse(s, out _))
                {
                    continue;
                }

                // Parsed dates before the year 1900 are ignored.
                if (TrialKitSchedule.TryParseTrialKitDate(s, out var d) && d.Year >= 1900)
                {
                    if (d < start)
                    {
                        start = d;
                    }
                    if (d > end)
                    {
                        end = d;
                    }
                }
            }

            return start != DateTime.MaxValue;
        }

        public string GetDefaultStudyId(JToken defaults)
        {
            if (!(defaults is JObject defObj) || defObj["st_id"] == null)
            {
                return null;
            }

            return defObj["st_id"].ToString().Trim();
        }

        /// <summary>
        /// Builds one entry per study_list item that has st_id. A missing st_name falls back to
        /// study followed by the raw id, and a missing st_type_txt becomes an empty string.
        /// </summary>
        public List<TrialKitStudyEntry> GetStudyEntries(JToken studies)
        {
            var entries = new List<TrialKitStudyEntry>();
            var studyList = (studies as JObject)?["study_list"];
            if (studyList != null)
            {
                foreach (var item in studyList.Children())
                {
                    if (item is JObject st && st["st_id"] != null)
                    {
                        entries.Add(new TrialKitStudyEntry
                        {
                            Id = st["st_id"].ToString().Trim(),
                            Name = st["st_name"] != null ? st["st_name"].ToString() : "study " + st["st_id"]?.ToString(),
                            Type = st["st_type_txt"] != null ? st["st_type_txt"].ToString() : ""
                        });
                    }
                }
            }
            return entries;
        }

        /// <summary>
        /// Keeps every object, at any depth, that passes all three tests. Names match by fragment,
        /// so form_id also matches longer names that contain it. A null criterion is compared as an
        /// empty string, so it matches only a blank-valued property.
        /// </summary>
        public IReadOnlyList<JObject> FilterRepositoryDocs(JToken repository, string formId, string fieldId, string transId)
        {
            return EnumerateObjects(repository)
                .Where(doc =>
                    DocPropertyMatches(doc, "form_id", formId) &&
                    DocPropertyMatches(doc, "fld_id", fieldId) &&
                    DocPropertyMatches(doc, "key_value", transId))
                .ToList();
        }

        /// <summary>
        /// Candidates are documents whose JSON text TrialKitReadbackCheck accepts for the presented
        /// name, and the newest by doc_date wins. OrderByDescending is stable, so ties keep their
        /// input order, and unparsable dates, mapped to MinValue, sort last.
        /// </summary>
        public JObject FindNewestRepositoryNameMatch(IReadOnlyList<JObject> repositoryDocs, string presentedName)
        {
            if (repositoryDocs == null || string.IsNullOrWhiteSpace(presentedName))
            {
                return null;
            }

            return repositoryDocs
                .Where(doc => TrialKitReadbackCheck.TryFindFileEvidence(doc.ToString(), presentedName, out _))
                .OrderByDescending(GetRepositoryDocDate)
                .FirstOrDefault();
        }

        private DateTimeOffset GetRepositoryDocDate(JObject doc)
        {
            var dateText = GetDocPropertyValue(doc, "doc_date");
            return DateTimeOffset.TryParse(dateText, out var parsed) ? parsed : DateTimeOffset.MinValue;
        }

        /// <summary>
        /// Returns the trimmed text of the first property whose name contains nameFragment ignoring
        /// case and whose value is not JSON null. Later properties with the same fragment are not
        /// consulted.
        /// </summary>
        public string GetDocPropertyValue(JObject doc, string nameFragment)
        {
            if (doc == null)
            {
                return null;
            }

            foreach (var prop in doc.Properties())
            {
                if (prop.Name.IndexOf(nameFragment, StringComparison.OrdinalIgnoreCase) < 0 || prop.Value == null || prop.Value.Type == JTokenType.Null)
                {
                    continue;
                }

                return prop.Value.ToString().Trim();
            }

            return null;
        }

        /// <summary>
        /// Unlike GetDocPropertyValue, tries every property whose name contains the fragment, and
        /// any one whose trimmed value equals wanted is enough. Here doc is expected to be
        /// non-null.
        /// </summary>
        public bool DocPropertyMatches(JObject doc, string nameFragment, string wanted)
        {
            foreach (var prop in doc.Properties())
            {
                if (prop.Name.IndexOf(nameFragment, StringComparison.OrdinalIgnoreCase) < 0 || prop.Value == null || prop.Value.Type == JTokenType.Null)
                {
                    continue;
                }

                if (string.Equals(prop.Value.ToString().Trim(), (wanted ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Longer text is cut to max characters plus an ellipsis, so 1600 characters with max 1500
        /// become 1503.
        /// </summary>
        private static string Truncate(string value, int max)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            return value.Length <= max ? value : value.Substring(0, max) + "...";
        }
    }
}
