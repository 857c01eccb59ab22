/*
 * Reads a .NET DLL's metadata without loading or running it and returns a sorted list of findings
 * about what the DLL reaches outside itself. Scan checks, in turn, referenced assemblies against
 * an allow list, native-call tables, referenced types against type rules and referenced members
 * against member rules. The rules come from the JSON resource ModScanRegeln, which Rules loads
 * once and caches. If it is missing, a catch-all rule flags every referenced type. An empty result
 * means nothing was flagged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using Newtonsoft.Json;
using UnityEngine;

namespace QuaveLor.Modding
{
    /// <summary>
    /// Liest eine Mod-DLL ohne sie auszuführen und stellt fest, womit sie sich verständigt.
    /// </summary>
    public static class ModScanner
    {
        /// <summary>
        /// assemblies lists allowed assembly names. An entry ending in ".*" allows a name prefix,
        /// e.g. "Unity.*" allows "Unity.Mathematics".
        /// </summary>
        [Serializable]
        private class RuleSet
        {
            public int version;
            public List<string> assemblies = new List<string>();
            public List<Rule> rules = new List<Rule>();
        }

        /// <summary>
        /// A type rule when members and allow are both null, otherwise a member rule. members names
        /// the flagged members and takes precedence over allow, which names the only unflagged
        /// ones. except names types the rule skips.
        /// </summary>
        [Serializable]
        private class Rule
        {
            public string ns;
            public string type;
            public bool prefix;
            public List<string> members;
            public List<string> allow;
            public List<string> except;
            public string reason;
        }

        /// <summary>
        /// Filled on the first access to Rules and kept afterwards.
        /// </summary>
        private static RuleSet rules;

        private static RuleSet Rules
        {
            get
            {
                if (rules != null) return rules;
                var asset = Resources.Load<TextAsset>("ModScanRegeln");
                rules = asset != null ? JsonConvert.DeserializeObject<RuleSet>(asset.text) : null;
                // The fallback rule has an empty prefix namespace and no type, so it matches every
                // type reference, and with no assemblies listed every assembly reference is
                // flagged too.
                return rules ?? (rules = new RuleSet { rules = { new Rule { ns = "", prefix = true, reason = "Sicherheitsregeln fehlen" } } });
            }
        }

        public static List<string> Scan(byte[] dll)
        {
            // Many references share one reason, so the set collapses duplicates and orders the
            // output.
            var find = new SortedSet<string>(StringComparer.Ordinal);
            try
            {
                using (var reader = new PEReader(new MemoryStream(dll)))
                {
                    // A native PE image without CLI metadata.
                    if (!reader.HasMetadata) return new List<string> { "Keine .NET-Bibliothek" };
                    MetadataReader md = reader.GetMetadataReader();

                    foreach (var handle in md.AssemblyReferences)
                    {
                        string name = md.GetString(md.GetAssemblyReference(handle).Name);
                        if (!Rules.assemblies.Any(a => a.EndsWith(".*") ? name.StartsWith(a.Substring(0, a.Length - 1), StringComparison.Ordinal) : a == name))
                            find.Add("Benutzt die fremde Bibliothek „" + name + "“");
                    }
                    // ImplMap holds P/Invoke entries and ModuleRef the native modules they call.
                    if (md.GetTableRowCount(TableIndex.ImplMap) > 0 || md.GetTableRowCount(TableIndex.ModuleRef) > 0)
                        find.Add("Ruft Systemfunktionen direkt auf");

                    foreach (var handle in md.TypeReferences)
                    {
                        (string ns, string name) = FullName(md, handle);
                        foreach (var rule in Rules.rules)
                            if (rule.members == null && rule.allow == null && Matches(rule, ns, name)) find.Add(rule.reason);
                    }
                    foreach (var handle in md.MemberReferences)
                    {
                        var member = md.GetMemberReference(handle);
                        EntityHandle parent = member.Parent;
                        // Members of generic instances such as List<int>.Add have a
                        // TypeSpecification parent. The signature reads GENERICINST, then CLASS or
                        // VALUETYPE, then the generic type's handle, so rules for the generic type
                        // also apply to its instances.
                        if (parent.Kind == HandleKind.TypeSpecification)
                        {
                            var blob = md.GetBlobReader(md.GetTypeSpecification((TypeSpecificationHandle)parent).Signature);
                            if (blob.ReadSignatureTypeCode() == SignatureTypeCode.GenericTypeInstance)
                            {
                                blob.ReadSignatureTypeCode();
                                parent = blob.ReadTypeHandle();
                            }
                        }
                        // Members of the DLL's own types and of other specifications, such as
                        // arrays, are not checked.
                        if (parent.Kind != HandleKind.TypeReference) continue;
                        (string ns, string type) = FullName(md, (TypeReferenceHandle)parent);
                        string name = md.GetString(member.Name);
                        foreach (var rule in Rules.rules)
                            if ((rule.members != null || rule.allow != null) && Matches(rule, ns, type)
                                && (rule.members != null ? rule.members.Contains(name) : !rule.allow.Contains(name))) find.Add(rule.reason);
                    }
                }
            }
            catch (Exception e) when (e is BadImageFormatException || e is InvalidOperationException || e is ArgumentException)
            {
                // Other exception types propagate to the caller.
                find.Add("DLL beschädigt oder nicht lesbar");
            }
            return find.ToList();
        }

        /// <summary>
        /// With prefix, ns "System.Net" matches "System.Net" and "System.Net.Http" but not
        /// "System.Networking", and an empty ns matches every namespace.
        /// </summary>
        private static bool Matches(Rule r, string ns, string name) => (r.prefix ? ns == r.ns || ns.StartsWith(r.ns + ".", StringComparison.Ordinal) || r.ns == "" : ns == r.ns)
            && (string.IsNullOrEmpty(r.type) || r.type == "*" || r.type == name)
            && (r.except == null || !r.except.Contains(name));

        private static (string ns, string name) FullName(MetadataReader md, TypeReferenceHandle h)
        {
            var r = md.GetTypeReference(h);
            string name = md.GetString(r.Name);
            // A TypeReference scope means a nested type, which carries no namespace of its own, so
            // the outermost type's namespace is used with the inner simple name.
            return r.ResolutionScope.Kind == HandleKind.TypeReference
                ? (FullName(md, (TypeReferenceHandle)r.ResolutionScope).ns, name)
                : (md.GetString(r.Namespace), name);
        }
    }
}
