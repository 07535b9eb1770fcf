/*
 * Projects SimaticML export XML into a compact outline of a block's networks, and implements the
 * bridge commands for library master copies and online targets. BuildNetworkOutlineFromDocument
 * gathers every CompileUnit and tallies title cultures to pick a primary language. It then
 * summarises each network through the XML helpers further down: title choice, the language root
 * under NetworkSource, and, for ladder/FBD, the first element fed from the power rail with its
 * operand. The SummarizeTag, SummarizeUserConstant and SummarizeNamedObject methods read Openness
 * objects reflectively into anonymous records. Each public command attaches to the open project,
 * checks its options, works through reflection helpers and returns a BridgeResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Xml;
using EvdeVik.TiaOpennessBridge.Models;

namespace EvdeVik.TiaOpennessBridge.Private.Classic
{
    internal sealed partial class ClassicSingleDllAdapter : IPrivateTiaAdapter
    {
        // Pure projection over the export XML. Returns null when the document carries no network — SW.Tags,
        // SW.Types and data blocks have no CompileUnits — so the caller can omit the field entirely rather than
        // emit an empty claim of shape.
        internal static object BuildNetworkOutlineFromDocument(XmlDocument document)
        {
            // An empty XmlDocument gives the same null result as a document without networks, so
            // callers handle both cases the same way.
            if (document.DocumentElement == null)
            {
                return null;
            }

            // Document order is network order. SimaticML puts every CompileUnit under
            // Document/SW.Blocks.FB/ObjectList/ so the whole set is one subtree walk; the namespace wildcard is
            // deliberate, since the prefix/namespace is not a stable part of the contract while LocalName is.
            var units = new List<XmlElement>();
            foreach (XmlNode node in document.GetElementsByTagName("SW.Blocks.CompileUnit", "*"))
            {
                if (node is XmlElement unit)
                {
                    units.Add(unit);
                }
            }

            if (units.Count == 0)
            {
                return null;
            }

            // Pass 1 — gather every culture's Title, and tally languages.
            var titlesPerUnit = new List<List<KeyValuePair<string, string>>>(units.Count);
            // The case-insensitive comparer makes "en-US" and "EN-us" tally as one language. The
            // spelling seen first is the one kept in languageOrder and used as the dictionary key.
            var languageCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var languageOrder = new List<string>();
            foreach (XmlElement unit in units)
            {
                var titles = ReadNetworkTitles(unit);
                titlesPerUnit.Add(titles);
                foreach (var title in titles)
                {
                    // Counts are per title item, not per unit. A unit whose several Title texts
                    // share one culture adds more than one to that culture's count.
                    if (!languageCount.ContainsKey(title.Key))
                    {
                        languageCount[title.Key] = 0;
                        languageOrder.Add(title.Key);
                    }
                    languageCount[title.Key] += 1;
                }
            }

            // When no unit has any title, languageOrder stays empty and primaryCulture stays null,
            // so PickTitle later falls back to each unit's first title.
            string primaryCulture = null;
            var bestCount = 0;
            foreach (var language in languageOrder)
            {
                // The strict comparison resolves ties in favour of the language seen first in
                // document order. With en-US 3 and de-DE 3, and en-US met first, the primary is
                // en-US. The empty culture key used for items without a Culture can also win here.
                if (languageCount[language] > bestCount)
                {
                    bestCount = languageCount[language];
                    primaryCulture = language;
                }
            }

            // Owning block is only worth surfacing when the document holds more than one block's networks.
            var owners = new List<string>(units.Count);
            var distinctBlocks = new List<XmlNode>();
            foreach (var unit in units)
            {
                // A unit's parent is its ObjectList and its grandparent is the owning block
                // element. The blocks are counted as distinct nodes so that two blocks with the
                // same name still count as two.
                var blockNode = unit.ParentNode?.ParentNode;
                if (blockNode != null && !distinctBlocks.Contains(blockNode))
                {
                    distinctBlocks.Add(blockNode);
                }
                // owners is filled for every unit, including ones past the cap, so
                // owners[unitIndex] lines up with units and titlesPerUnit.
                owners.Add(OwningBlockName(unit));
            }
            // When only one block is present, every entry gets a null blockName rather than
            // repeating the same name.
            var includeOwner = distinctBlocks.Count > 1;

            // Pass 2 — summarise, capped so a pathological generated project cannot inflate the result to
            // megabytes. networkCount still reports the uncapped total so the truncation is never silent.
            var limit = Math.Min(units.Count, NetworkOutlineMaxNetworks);
            var networks = new List<object>(limit);
            XmlNode currentObjectList = null;
            var position = 0;
            var truncated = false;
            // The loop runs over all units, not just up to the limit, so the truncated flag is
            // raised for every unit that is dropped.
            for (var unitIndex = 0; unitIndex < units.Count; unitIndex++)
            {
                var unit = units[unitIndex];
                // The position restarts whenever the ObjectList changes, so it is the network's
                // number within its own block. Two blocks with three networks each give indexes
                // 1,2,3,1,2,3.
                if (!ReferenceEquals(unit.ParentNode, currentObjectList))
                {
                    currentObjectList = unit.ParentNode;
                    position = 0;
                }
                position += 1;

                // Once the cap is reached, later units only set truncated. For example, with cap N
                // and N+5 units the outline holds N entries, networkCount reports N+5 and
                // truncated is true.
                if (networks.Count >= NetworkOutlineMaxNetworks)
                {
                    truncated = true;
                    continue;
                }

                var titles = titlesPerUnit[unitIndex];
                // titlesPerUnit is reused from the first pass, so the XML is not walked a second
                // time for titles.
                var title = PickTitle(titles, primaryCulture);
                var source = SummarizeNetworkSource(NetworkSourceElement(unit));
                networks.Add(new
                {
                    index = position,
                    blockName = includeOwner ? owners[unitIndex] : null,
                    id = AttrByLocalName(unit, "ID"),
                    title = Clip(title.Value, NetworkOutlineMaxTitle),
                    titleLanguage = title.Value == null || title.Key.Length == 0 ? null : title.Key,
                    programmingLanguage = ChildTextByLocalName(DirectChildByLocalName(unit, "AttributeList"), "ProgrammingLanguage"),
                    firstElement = source.FirstElement,
                    elementCount = source.ElementCount
                });
            }

            // availableLanguages keeps the first-seen order of cultures and can include the empty
            // string when some title item carried no Culture.
            return new
            {
                networkCount = units.Count,
                truncated,
                primaryLanguage = primaryCulture,
                availableLanguages = languageOrder.ToArray(),
                idNote = NetworkOutlineIdNote,
                networks = networks.ToArray()
            };
        }

        // Every Title in one CompileUnit's ObjectList, in document order. ObjectList also carries Comment and
        // Name multilingual texts, so this filters on CompositionName rather than taking the first child.
        private static List<KeyValuePair<string, string>> ReadNetworkTitles(XmlElement unit)
        {
            var titles = new List<KeyValuePair<string, string>>();
            // Only the unit's direct ObjectList child is examined, so titles of nested objects
            // deeper in the tree are not collected.
            var objectList = DirectChildByLocalName(unit, "ObjectList");
            if (objectList == null)
            {
                return titles;
            }

            foreach (XmlNode child in objectList.ChildNodes)
            {
                // Both tests are ordinal and case-sensitive on local names. An element must be a
                // MultilingualText and also carry CompositionName "Title" to be read.
                if (!(child is XmlElement multilingualText)
                    || !string.Equals(multilingualText.LocalName, "MultilingualText", StringComparison.Ordinal)
                    || !string.Equals(AttrByLocalName(multilingualText, "CompositionName"), "Title", StringComparison.Ordinal))
                {
                    continue;
                }

                var items = DirectChildByLocalName(multilingualText, "ObjectList");
                if (items == null)
                {
                    continue;
                }

                foreach (XmlNode itemNode in items.ChildNodes)
                {
                    if (!(itemNode is XmlElement item) || !string.Equals(item.LocalName, "MultilingualTextItem", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    var attributeList = DirectChildByLocalName(item, "AttributeList");
                    if (attributeList == null)
                    {
                        continue;
                    }
                    var culture = ChildTextByLocalName(attributeList, "Culture");
                    var text = ChildTextByLocalName(attributeList, "Text");
                    // Blank titles are dropped here, so a culture whose title is empty neither
                    // appears in the list nor adds to the language tally.
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        continue;
                    }
                    // A missing Culture becomes the empty string because the tally dictionary in
                    // the caller cannot take a null key. The title text is trimmed.
                    titles.Add(new KeyValuePair<string, string>(culture ?? "", text.Trim()));
                }
            }

            return titles;
        }

        // Prefers the project's majority culture, then falls back to the first language present. A null value
        // means the network has no titled culture at all.
        private static KeyValuePair<string, string> PickTitle(List<KeyValuePair<string, string>> titles, string primaryCulture)
        {
            // The ("", null) pair is the "no title" marker. Callers test Value for null rather
            // than checking the key.
            if (titles.Count == 0)
            {
                return new KeyValuePair<string, string>("", null);
            }
            if (primaryCulture != null)
            {
                foreach (var title in titles)
                {
                    // Matching is case-insensitive, consistent with the tally comparer, but the
                    // unit's own spelling of the culture is what gets returned.
                    if (string.Equals(title.Key, primaryCulture, StringComparison.OrdinalIgnoreCase))
                    {
                        return new KeyValuePair<string, string>(title.Key, title.Value);
                    }
                }
            }
            // If the primary culture is absent for this network, the first non-blank title in
            // document order is used.
            return new KeyValuePair<string, string>(titles[0].Key, titles[0].Value);
        }

        private static string OwningBlockName(XmlElement unit)
        {
            // The block is read from the same grandparent used for the distinct-block count. The
            // result is its AttributeList/Name text trimmed, or null if the grandparent is not an
            // element or has no Name.
            return !(unit.ParentNode?.ParentNode is XmlElement block) ? null : ChildTextByLocalName(DirectChildByLocalName(block, "AttributeList"), "Name");
        }

        private static XmlElement NetworkSourceElement(XmlElement unit)
        {
            // DirectChildByLocalName accepts a null parent, so a unit without an AttributeList
            // falls through to a null NetworkSource without a separate check.
            var networkSource = DirectChildByLocalName(DirectChildByLocalName(unit, "AttributeList"), "NetworkSource");
            if (networkSource == null)
            {
                return null;
            }
            // NetworkSource is a rooted SimaticML language tree: its first element child is whatever language
            // the network is written in (FlgNet, StructuredText, Statement, ...).
            foreach (XmlNode child in networkSource.ChildNodes)
            {
                if (child is XmlElement element)
                {
                    return element;
                }
            }
            return null;
        }

        private static NetworkSourceSummary SummarizeNetworkSource(XmlElement source)
        {
            // Without a language root, both fields of the summary are null, which the outline
            // emits as a null firstElement and a null elementCount.
            if (source == null)
            {
                return new NetworkSourceSummary(null, null);
            }
            // Only FlgNet yields an element count. StructuredText yields its first statement line
            // with a null count.
            if (string.Equals(source.LocalName, "FlgNet", StringComparison.Ordinal))
            {
                return SummarizeFlgNet(source);
            }
            if (string.Equals(source.LocalName, "StructuredText", StringComparison.Ordinal))
            {
                return new NetworkSourceSummary(Clip(FirstStructuredTextLine(source), NetworkOutlineMaxFirstElement), null);
            }
            // Statement and anything a future TIA version adds: no model of the language, so degrade to the
            // whitespace-collapsed text rather than inventing structure.
            return new NetworkSourceSummary(Clip(CollapseWhitespace(source.InnerText), NetworkOutlineMaxFirstElement), null);
        }
        /// <summary>
        /// Indexes Part, Call and Access elements by UId, then looks for the part or call the power
        /// rail feeds and attaches its operand. For example, take Part Name "Contact" UId 21 and
        /// Access UId 22 with Symbol Component "Start". Add a wire IdentCon 22 to NameCon 21
        /// "operand" and a power-rail wire ending at NameCon 21. The result is "Contact(Start)"
        /// with a count equal to the number of parts and calls.
        /// </summary>
        private static NetworkSourceSummary SummarizeFlgNet(XmlElement flgNet)
        {
            // UId -> readable element text, and which element each wire attaches to.
            var parts = new Dictionary<string, string>(StringComparer.Ordinal);
            var accessTexts = new Dictionary<string, string>(StringComparer.Ordinal);
            var contactOrder = new List<string>();
            // GetElementsByTagName("*") walks every descendant in document order, not just direct
            // children, so nested Parts and Accesses are indexed too.
            foreach (XmlNode node in flgNet.GetElementsByTagName("*"))
            {
                if (!(node is XmlElement element))
                {
                    continue;
                }
                var uid = AttrByLocalName(element, "UId");
                // Elements without a UId cannot be wired to, so they are not indexed.
                if (string.IsNullOrEmpty(uid))
                {
                    continue;
                }
                switch (element.LocalName)
                {
                    case "Part":
                        var partName = AttrByLocalName(element, "Name");
                        // The first element seen for a UId wins, and a Part without a Name is not
                        // counted. contactOrder preserves document order for the fallback below.
                        if (!string.IsNullOrEmpty(partName) && !parts.ContainsKey(uid))
                        {
                            parts[uid] = partName;
                            contactOrder.Add(uid);
                        }
                        break;
                    case "Call":
                        var invoked = FirstChildByLocalName(element, "CallInfo") is XmlElement callInfo ? AttrByLocalName(callInfo, "Name") : null;
                        if (!parts.ContainsKey(uid))
                        {
                            // A call is labelled "Call " plus its CallInfo Name when present,
                            // otherwise just "Call".
                            parts[uid] = string.IsNullOrEmpty(invoked) ? "Call" : "Call " + invoked;
                            contactOrder.Add(uid);
                        }
                        break;
                    case "Access":
                        var text = AccessText(element);
                        // Accesses with no readable text are left out, so a wire from them later
                        // yields no operand.
                        if (text != null && !accessTexts.ContainsKey(uid))
                        {
                            accessTexts[uid] = text;
                        }
                        break;
                }
            }

            var wires = new List<XmlElement>();
            // Wires are kept in one document-ordered list so the power-rail search and OperandOf
            // scan the same set in the same order.
            foreach (XmlNode node in flgNet.GetElementsByTagName("*"))
            {
                if (node is XmlElement element && string.Equals(element.LocalName, "Wire", StringComparison.Ordinal))
                {
                    wires.Add(element);
                }
            }

            string contactUid = null;
            foreach (var wire in wires)
            {
                // Only wires that start at the Powerrail count. The first NameCon child is taken
                // as the element the rail feeds.
                if (FirstChildByLocalName(wire, "Powerrail") == null)
                {
                    continue;
                }
                if (!(FirstChildByLocalName(wire, "NameCon") is { } powerrailEnd))
                {
                    continue;
                }
                var candidate = AttrByLocalName(powerrailEnd, "UId");
                // The rail end must be a known part or call; the first such wire in document order
                // decides the element.
                if (!string.IsNullOrEmpty(candidate) && parts.ContainsKey(candidate))
                {
                    contactUid = candidate;
                    break;
                }
            }
            // If no rail wire reaches a known part, the first part or call in document order is
            // used instead.
            if (contactUid == null && contactOrder.Count > 0)
            {
                contactUid = contactOrder[0];
            }
            if (contactUid == null)
            {
                // No recognizable part or call at all — an empty or jump-only network. Say how many elements it
                // had, which is still real structure, and stop.
                return new NetworkSourceSummary(null, parts.Count);
            }

            var name = parts[contactUid];
            // The operand is optional. With no matching wire, firstElement is just the part name,
            // such as "Contact".
            var operand = OperandOf(wires, accessTexts, contactUid);
            var firstElement = Clip(operand == null ? name : name + "(" + operand + ")", NetworkOutlineMaxFirstElement);
            return new NetworkSourceSummary(firstElement, parts.Count);
        }

        /// <summary>
        /// Scans the wires for one that ends at the target's pin named "operand" and starts at an
        /// IdentCon whose UId has indexed access text. The first such wire in document order
        /// supplies the result; otherwise the result is null.
        /// </summary>
        private static string OperandOf(List<XmlElement> wires, Dictionary<string, string> accessTexts, string targetUid)
        {
            foreach (var wire in wires)
            {
                string fromUid = null;
                var reachesOperand = false;
                foreach (XmlNode child in wire.ChildNodes)
                {
                    if (!(child is XmlElement element))
                    {
                        continue;
                    }
                    if (string.Equals(element.LocalName, "IdentCon", StringComparison.Ordinal))
                    {
                        // If a wire has several IdentCon children, the last one read is the source
                        // used.
                        fromUid = AttrByLocalName(element, "UId");
                    }
                    else if (string.Equals(element.LocalName, "NameCon", StringComparison.Ordinal)
                        && string.Equals(AttrByLocalName(element, "UId"), targetUid, StringComparison.Ordinal)
                        && string.Equals(AttrByLocalName(element, "Name"), "operand", StringComparison.Ordinal))
                    {
                        reachesOperand = true;
                    }
                }
                // All three conditions must hold. A wire that reaches the operand pin from a UId
                // with no stored text is skipped, and the search moves on to the next wire.
                if (reachesOperand && !string.IsNullOrEmpty(fromUid) && accessTexts.TryGetValue(fromUid, out var operandText))
                {
                    return operandText;
                }
            }
            return null;
        }
        /// <summary>
        /// Renders an Access as text. Symbol components are joined with dots, and local variables
        /// get a "#" prefix. For example, Components "Motor" and "Speed" with Scope LocalVariable
        /// give "#Motor.Speed", and without that scope just "Motor.Speed".
        /// </summary>
        private static string AccessText(XmlElement access)
        {
            var scope = AttrByLocalName(access, "Scope");
            if (FirstChildByLocalName(access, "Symbol") is { } symbol)
            {
                var path = new StringBuilder();
                foreach (XmlNode node in symbol.ChildNodes)
                {
                    if (!(node is XmlElement component) || !string.Equals(component.LocalName, "Component", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    var componentName = AttrByLocalName(component, "Name");
                    // Nameless components are skipped, so they leave no empty segment or doubled
                    // dot.
                    if (string.IsNullOrEmpty(componentName))
                    {
                        continue;
                    }
                    if (path.Length > 0)
                    {
                        path.Append('.');
                    }
                    path.Append(componentName);
                }
                // A Symbol with no named components returns null straight away and does not go on
                // to check for a Constant.
                if (path.Length == 0)
                {
                    return null;
                }
                return string.Equals(scope, "LocalVariable", StringComparison.Ordinal) ? "#" + path : path.ToString();
            }
            if (FirstChildByLocalName(access, "Constant") is { } constant)
            {
                // A constant's trimmed ConstantValue text is preferred, and its Name attribute is
                // used only when that value is blank.
                var value = ChildTextByLocalName(constant, "ConstantValue");
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
                var constantName = AttrByLocalName(constant, "Name");
                if (!string.IsNullOrEmpty(constantName))
                {
                    return constantName;
                }
            }
            return null;
        }

        private static string FirstStructuredTextLine(XmlElement structuredText)
        {
            // A rooted fragment list. The first statement is everything up to the first NewLine that follows
            // non-blank text; leading line breaks are skipped.
            var line = new StringBuilder();
            foreach (XmlNode node in structuredText.ChildNodes)
            {
                if (!(node is XmlElement fragment))
                {
                    continue;
                }
                if (string.Equals(fragment.LocalName, "NewLine", StringComparison.Ordinal))
                {
                    // A NewLine ends the line only once some non-blank text has been collected, so
                    // leading line breaks and blank lines are passed over.
                    if (line.ToString().Trim().Length > 0)
                    {
                        break;
                    }
                    continue;
                }
                // Fragment kinds other than Token, Blank and Access, comments for example,
                // contribute nothing to the line.
                switch (fragment.LocalName)
                {
                    case "Token":
                        line.Append(AttrByLocalName(fragment, "Text"));
                        break;
                    case "Blank":
                        line.Append(' ');
                        break;
                    case "Access":
                        // AccessText can return null, and StringBuilder.Append with a null string
                        // appends nothing, so an unreadable access simply vanishes from the line.
                        line.Append(AccessText(fragment));
                        break;
                }
            }
            // Repeated blanks collapse here. Tokens "IF", Blank, Blank and Access "#x" become "IF
            // #x".
            var text = CollapseWhitespace(line.ToString());
            return !string.IsNullOrEmpty(text) ? text : null;
        }

        private static string CollapseWhitespace(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            var collapsed = new StringBuilder(text.Length);
            var pendingSpace = false;
            foreach (var character in text)
            {
                if (char.IsWhiteSpace(character))
                {
                    // A space is only marked pending once something has been written, and it is
                    // only emitted before the next non-space character. Leading and trailing
                    // whitespace therefore disappear, and "  a \n b  " becomes "a b".
                    pendingSpace = collapsed.Length > 0;
                    continue;
                }
                if (pendingSpace)
                {
                    collapsed.Append(' ');
                    pendingSpace = false;
                }
                collapsed.Append(character);
            }
            var result = collapsed.ToString();
            return result.Length > 0 ? result : null;
        }

        // Clips to a hard width with an ellipsis marker.
        private static string Clip(string text, int max)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            // The result keeps exactly max characters including the ellipsis. With max 5,
            // "abcdefg" becomes "abcd…". Null and empty strings are returned unchanged.
            return text.Length <= max ? text : text.Substring(0, max - 1) + "…";
        }

        /// <summary>
        /// Returns the first direct element child whose local name matches ordinally, ignoring
        /// namespace. A null parent gives null, so lookups can be chained without checks in
        /// between.
        /// </summary>
        private static XmlElement DirectChildByLocalName(XmlElement parent, string localName)
        {
            if (parent == null)
            {
                return null;
            }
            foreach (XmlNode node in parent.ChildNodes)
            {
                if (node is XmlElement child && string.Equals(child.LocalName, localName, StringComparison.Ordinal))
                {
                    return child;
                }
            }
            return null;
        }

        private static string ChildTextByLocalName(XmlElement parent, string localName)
        {
            var child = DirectChildByLocalName(parent, localName);
            if (child == null)
            {
                return null;
            }
            // InnerText concatenates all nested text, and the result is trimmed. Whitespace-only
            // content returns null so callers can treat blank and missing alike.
            var text = child.InnerText;
            return !string.IsNullOrWhiteSpace(text) ? text.Trim() : null;
        }

        private static object SummarizeTag(object tag, string path)
        {
            // The name is read directly through GetStringProperty, while each other property is
            // read through its own SafeGet call and rendered as a string with Convert.ToString.
            return new
            {
                path,
                name = GetStringProperty(tag, "Name"),
                dataType = SafeGet(() => Convert.ToString(GetProperty(tag, "DataTypeName"))),
                address = SafeGet(() => Convert.ToString(GetProperty(tag, "LogicalAddress"))),
                comment = SafeGet(() => ReadPlainMultilingualText(GetProperty(tag, "Comment"))),
                externalAccessible = SafeGet(() => Convert.ToString(GetProperty(tag, "ExternalAccessible"))),
                externalVisible = SafeGet(() => Convert.ToString(GetProperty(tag, "ExternalVisible"))),
                externalWritable = SafeGet(() => Convert.ToString(GetProperty(tag, "ExternalWritable")))
            };
        }

        private static object SummarizeUserConstant(object constant, string path)
        {
            return new
            {
                path,
                name = GetStringProperty(constant, "Name"),
                dataType = SafeGet(() => Convert.ToString(GetProperty(constant, "DataTypeName"))),
                value = SafeGet(() => Convert.ToString(GetProperty(constant, "Value")))
            };
        }

        private static object SummarizeNamedObject(object target, string path, string kind)
        {
            // type is the runtime short type name of the Openness object. The same set of
            // properties is read whatever the kind. @default escapes the C# keyword so the output
            // field is named "default".
            return new
            {
                path,
                name = GetStringProperty(target, "Name"),
                kind,
                type = target.GetType().Name,
                number = SafeGet(() => Convert.ToString(GetProperty(target, "Number"))),
                language = SafeGet(() => Convert.ToString(GetProperty(target, "ProgrammingLanguage"))),
                @default = SafeGet(() => Convert.ToString(GetProperty(target, "IsDefault"))),
                dataType = SafeGet(() => Convert.ToString(GetProperty(target, "DataTypeName"))),
                address = SafeGet(() => Convert.ToString(GetProperty(target, "LogicalAddress"))),
                value = SafeGet(() => Convert.ToString(GetProperty(target, "Value")))
            };
        }
        public BridgeResult ListLibraryMasterCopies(BridgeCommandRequest request)
        {
            // Attaching happens outside the try, so a failed attach is returned through the
            // context's own failure rather than one of the codes below.
            var context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure("list-library-master-copies");
            }

            try
            {
                string scope;
                bool openedGlobalLibrary;
                // The resolver reports through out parameters which scope was used and whether a
                // global library had to be opened. Both are echoed in the result.
                var library = ResolveLibraryForMasterCopyRead(context.Project, context.Portal, request, out scope, out openedGlobalLibrary);
                if (library == null)
                {
                    return BridgeResult.Failure("list-library-master-copies", "TIA_LIBRARY_NOT_FOUND", "The requested library was not found or could not be opened.", new { scope }, "failed");
                }

                // The root label is "ProjectLibrary" only for the "project" scope, and every other
                // scope is labelled "GlobalLibrary". ToArray forces the traversal to finish inside
                // the try, so errors raised while enumerating reach the catches below.
                var entries = EnumerateMasterCopyFolder(GetProperty(library, "MasterCopyFolder"), scope == "project" ? "ProjectLibrary" : "GlobalLibrary").ToArray();
                return BridgeResult.Success(
                    "list-library-master-copies",
                    new
                    {
                        schemaVersion = "evdevik.tia-openness-bridge.library-master-copies.v1",
                        adapterId = AdapterId,
                        projectName = context.ProjectName,
                        scope,
                        library = LibrarySummary(library),
                        globalLibraryPath = request.Get("global-library-path") ?? request.Get("library-path"),
                        openedGlobalLibrary,
                        masterCopies = entries,
                        listingStrategy = "ILibrary.MasterCopyFolder recursive traversal",
                        notes = "Listed real TIA library master copies from the project library or an opened global library through Siemens TIA Openness."
                    },
                    "ok");
            }
            catch (TargetInvocationException targetInvocationException)
            {
                // Reflective calls wrap the Openness error in TargetInvocationException, so the
                // inner exception's message and details are reported when there is one.
                return BridgeResult.Failure("list-library-master-copies", "TIA_LIST_LIBRARY_MASTER_COPIES_INVOCATION_FAILED", targetInvocationException.InnerException?.Message ?? targetInvocationException.Message, RuntimeDetails(request, targetInvocationException.InnerException ?? targetInvocationException), "failed");
            }
            catch (Exception error)
            {
                return BridgeResult.Failure("list-library-master-copies", "TIA_LIST_LIBRARY_MASTER_COPIES_FAILED", error.Message, RuntimeDetails(request, error), "failed");
            }
        }

        public BridgeResult CreateProjectMasterCopy(BridgeCommandRequest request)
        {
            var context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure("create-project-master-copy");
            }

            try
            {
                // Confirmation is checked before any option is resolved, so an unconfirmed request
                // changes nothing in the project.
                if (!Confirmed(request))
                {
                    return ConfirmationRequired("create-project-master-copy", "Creating a project library master copy requires confirm=true.");
                }

                // "source-path" is accepted as an alias, and "object-path" is the option named in
                // the missing-option error.
                var objectPath = request.Get("object-path") ?? request.Get("source-path");
                if (string.IsNullOrWhiteSpace(objectPath))
                {
                    return MissingOption("create-project-master-copy", "object-path");
                }

                var source = ResolveEngineeringObject(context.Project, objectPath!);
                if (!source.Ok)
                {
                    return source.Error!;
                }

                // With no folder option the empty string is passed, and the report below labels
                // that case as the library root "ProjectLibrary".
                var folderPath = request.Get("library-folder-path") ?? request.Get("folder-path") ?? string.Empty;
                var projectLibrary = GetProperty(context.Project, "ProjectLibrary");
                var rootFolder = GetProperty(projectLibrary, "MasterCopyFolder");
                // create-folders is forwarded to the folder resolver, and a null folder is
                // reported together with both the requested path and this flag.
                var createFolders = ParseBool(request.Get("create-folders"));
                var folder = ResolveMasterCopyFolder(rootFolder, folderPath, createFolders);
                if (folder == null)
                {
                    return BridgeResult.Failure("create-project-master-copy", "TIA_MASTER_COPY_FOLDER_NOT_FOUND", "The requested project library master copy folder was not found.", new { folderPath, createFolders }, "failed");
                }

                var masterCopies = GetProperty(folder, "MasterCopies");
                // The master copy exists from this call on. A later failure while renaming or
                // saving still ends in the catch and is reported as a failure.
                var masterCopy = InvokeMasterCopiesCreate(masterCopies!, source.Object!);
                var masterCopyName = request.Get("master-copy-name") ?? request.Get("name");
                if (!string.IsNullOrWhiteSpace(masterCopyName))
                {
                    SetProperty(masterCopy, "Name", masterCopyName);
                }

                // The project is saved only when save-project parses true. Otherwise the new
                // master copy stays unsaved in the open project.
                var saved = ParseBool(request.Get("save-project"));
                if (saved)
                {
                    InvokeNoArg(context.Project, "Save");
                }

                return BridgeResult.Success(
                    "create-project-master-copy",
                    new
                    {
                        schemaVersion = "evdevik.tia-openness-bridge.create-project-master-copy.v1",
                        adapterId = AdapterId,
                        projectName = context.ProjectName,
                        source = new
                        {
                            path = source.Path,
                            kind = source.Kind,
                            name = GetStringProperty(source.Object!, "Name"),
                            type = source.Object!.GetType().FullName
                        },
                        masterCopy = ReadMasterCopy(masterCopy, string.IsNullOrWhiteSpace(folderPath) ? "ProjectLibrary" : CombinePath("ProjectLibrary", NormalizeObjectPath(folderPath))),
                        saved,
                        strategy = "Project.ProjectLibrary.MasterCopyFolder.MasterCopies.Create(IMasterCopySource)",
                        notes = "Created a real project library master copy from a resolved TIA object through Siemens TIA Openness MasterCopyComposition.Create."
                    },
                    "ok");
            }
            catch (TargetInvocationException targetInvocationException)
            {
                return BridgeResult.Failure("create-project-master-copy", "TIA_CREATE_PROJECT_MASTER_COPY_INVOCATION_FAILED", targetInvocationException.InnerException?.Message ?? targetInvocationException.Message, RuntimeDetails(request, targetInvocationException.InnerException ?? targetInvocationException), "failed");
            }
            catch (Exception error)
            {
                return BridgeResult.Failure("create-project-master-copy", "TIA_CREATE_PROJECT_MASTER_COPY_FAILED", error.Message, RuntimeDetails(request, error), "failed");
            }
        }

        public BridgeResult CreateFromMasterCopy(BridgeCommandRequest request)
        {
            var context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure("create-from-master-copy");
            }

            try
            {
                // As with creating a master copy, confirmation is required before anything is
                // looked up or created.
                if (!Confirmed(request))
                {
                    return ConfirmationRequired("create-from-master-copy", "Creating a TIA object from a library master copy requires confirm=true.");
                }

                var masterCopyPath = request.Get("master-copy-path") ?? request.Get("library-path");
                if (string.IsNullOrWhiteSpace(masterCopyPath))
                {
                    return MissingOption("create-from-master-copy", "master-copy-path");
                }

                // The kind is canonicalised first, and a blank result is reported as a missing
                // target-kind option.
                var targetKind = CanonicalMasterCopyTargetKind(request.Get("target-kind") ?? request.Get("kind"));
                if (string.IsNullOrWhiteSpace(targetKind))
                {
                    return MissingOption("create-from-master-copy", "target-kind");
                }

                // The library is resolved the same way as for listing, so project and global
                // scopes and the library-path options behave identically.
                var library = ResolveLibraryForMasterCopyRead(context.Project, context.Portal, request, out var scope, out var openedGlobalLibrary);
                if (library == null)
                {
                    return BridgeResult.Failure("create-from-master-copy", "TIA_LIBRARY_NOT_FOUND", "The requested library was not found or could not be opened.", new { scope }, "failed");
                }

                // The master-copy path is resolved inside the chosen library's MasterCopyFolder
                // tree.
                var masterCopy = ResolveMasterCopy(GetProperty(library, "MasterCopyFolder"), masterCopyPath!);
                if (masterCopy == null)
                {
                    return BridgeResult.Failure("create-from-master-copy", "TIA_MASTER_COPY_NOT_FOUND", "The requested library master copy was not found.", new { masterCopyPath, scope }, "failed");
                }

                var target = ResolveCreateFromMasterCopyTarget(context.Project, request, targetKind);
                if (!target.Ok)
                {
                    return target.Error!;
                }

                // Editor display, compile and save run in that order after creation. An exception
                // in any of them reaches the catch even though the object has already been
                // created.
                var created = InvokeCreateFromMasterCopy(target.Composition!, masterCopy);
                if (ParseBool(request.Get("show-in-editor")))
                {
                    ShowObjectInEditor(created, request.Get("view"));
                }

                if (ParseBool(request.Get("compile")))
                {
                    CompileObject(created);
                }

                if (ParseBool(request.Get("save-project")))
                {
                    InvokeNoArg(context.Project, "Save");
                }

                return BridgeResult.Success(
                    "create-from-master-copy",
                    new
                    {
                        schemaVersion = "evdevik.tia-openness-bridge.create-from-master-copy.v1",
                        adapterId = AdapterId,
                        projectName = context.ProjectName,
                        scope,
                        openedGlobalLibrary,
                        masterCopy = ReadMasterCopy(masterCopy, scope == "project" ? "ProjectLibrary" : "GlobalLibrary"),
                        target = new
                        {
                            kind = targetKind,
                            path = target.Path,
                            type = target.Composition!.GetType().FullName
                        },
                        createdObject = new
                        {
                            name = GetStringProperty(created, "Name"),
                            type = created.GetType().FullName
                        },
                        compiled = ParseBool(request.Get("compile")),
                        saved = ParseBool(request.Get("save-project")),
                        strategy = "target composition CreateFrom(MasterCopy)",
                        notes = "Created a real TIA project object from a project/global library master copy through the matching Siemens TIA Openness CreateFrom(MasterCopy) composition."
                    },
                    "ok");
            }
            catch (TargetInvocationException targetInvocationException)
            {
                return BridgeResult.Failure("create-from-master-copy", "TIA_CREATE_FROM_MASTER_COPY_INVOCATION_FAILED", targetInvocationException.InnerException?.Message ?? targetInvocationException.Message, RuntimeDetails(request, targetInvocationException.InnerException ?? targetInvocationException), "failed");
            }
            catch (Exception error)
            {
                return BridgeResult.Failure("create-from-master-copy", "TIA_CREATE_FROM_MASTER_COPY_FAILED", error.Message, RuntimeDetails(request, error), "failed");
            }
        }

        /// <summary>
        /// Reads without changing anything: for each device accepted by DeviceMatches, it walks its
        /// device items and keeps those offering an online or a download service. Each kept item
        /// reports its path, classification and the two service summaries.
        /// </summary>
        public BridgeResult ListOnlineTargets(BridgeCommandRequest request)
        {
            var context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure("list-online-targets");
            }

            try
            {
                var targets = new List<object>();
                foreach (var device in DynamicEnumerable(context.Project!, "Devices"))
                {
                    var deviceName = GetStringProperty(device, "Name");
                    if (!DeviceMatches(request, deviceName))
                    {
                        continue;
                    }

                    foreach (var item in EnumerateDeviceItems(device))
                    {
                        var onlineProvider = TryGetService(item.Item, "Siemens.Engineering.Online.OnlineProvider");
                        var downloadProvider = TryGetService(item.Item, "Siemens.Engineering.Download.DownloadProvider");
                        // A device item exposing neither service is not a connectable target and
                        // is left out of the list.
                        if (onlineProvider == null && downloadProvider == null)
                        {
                            continue;
                        }

                        targets.Add(new
                        {
                            deviceName,
                            objectPath = CombinePath(deviceName, "DeviceItems", item.Path),
                            deviceItemName = GetStringProperty(item.Item, "Name"),
                            deviceItemClassification = SafeGet(() => Convert.ToString(GetProperty(item.Item, "Classification"))),
                            online = onlineProvider == null ? null : ReadOnlineProviderSummary(onlineProvider),
                            configuration = downloadProvider == null ? null : ReadConnectionConfigurationSummary(GetProperty(downloadProvider, "Configuration")),
                            strategy = "DeviceItem.GetService<OnlineProvider/DownloadProvider>().Configuration"
                        });
                    }
                }

                return BridgeResult.Success(
                    "list-online-targets",
                    new
                    {
                        schemaVersion = "evdevik.tia-openness-bridge.online-targets.v1",
                        adapterId = AdapterId,
                        projectName = context.ProjectName,
                        targets,
                        strategy = "DeviceItem.GetService<OnlineProvider/DownloadProvider> plus ConnectionConfiguration traversal",
                        notes = "Read online/download-capable TIA device items and connection configuration through Siemens TIA Openness. No device was connected or modified."
                    },
                    "ok");
            }
            catch (Exception error)
            {
                // There is only a general catch here, so a TargetInvocationException is reported
                // with its outer message rather than being unwrapped as the master-copy commands
                // do.
                return BridgeResult.Failure("list-online-targets", "TIA_LIST_ONLINE_TARGETS_FAILED", error.Message, RuntimeDetails(request, error), "failed");
            }
        }
    }
}
