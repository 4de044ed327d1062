/*
 * Keeps a batch-import state file as JSON: which zone files belong to the batch, their sizes and
 * SHA-256 hashes, each zone's outcome, and an optional hashed binding to one account.
 * StateDocument.Read checks raw bytes strictly against schema 2 and loads them as the XML tree
 * that JsonReaderWriterFactory produces. Create, WithTerminalResult and WithAccountBinding each
 * build a changed copy of that tree, format it and read it back through the same checks, so a
 * document that breaks the schema is never returned. StateFile hashes, wipes byte buffers, and
 * writes documents through temporary files in the target folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using CFBatchImporter.Preparation;

namespace CFBatchImporter.State
{
    /// <summary>
    /// Immutable snapshot of one validated state file; every change returns a new instance that has
    /// passed Read's checks again.
    /// </summary>
    internal sealed class StateDocument
    {
        /// <summary>
        /// JSON mapped to XML, where every element carries a "type" attribute and array entries are
        /// named "item"; it is never changed in place, because the With methods clone it first.
        /// </summary>
        private readonly XElement root;
        public ReadOnlyCollection<ZoneState> Zones { get; private set; }
        /// <summary>
        /// Lowercase SHA-256 hex of the exact bytes that were read, BOM included, so any byte
        /// difference, even whitespace, gives a new value.
        /// </summary>
        public string Fingerprint { get; private set; }
        public string AccountBindingSha256 { get; private set; }
        private StateDocument(XElement root, List<ZoneState> zones, string fingerprint)
        {
            this.root = root;
            Zones = zones.AsReadOnly(); Fingerprint = fingerprint;
            AccountBindingSha256 = (string)root.Element("accountBindingSha256").Attribute("type")=="null" ? null : root.Element("accountBindingSha256").Value;
        }
        public static StateDocument Read(byte[] bytes)
        {
            // Parser and number errors become one StateValidationException; a
            // StateValidationException thrown by Require passes through unchanged.
            try
            {
                // A UTF-8 byte order mark is skipped for parsing, but the fingerprint is still
                // taken over all bytes.
                int start = bytes.Length>=3 && bytes[0]==0xef && bytes[1]==0xbb && bytes[2]==0xbf ? 3:0;
                RequireSingleObject(bytes,start);
                XElement root; using(XmlDictionaryReader reader=JsonReaderWriterFactory.CreateJsonReader(bytes,start,bytes.Length-start,Encoding.UTF8,XmlDictionaryReaderQuotas.Max,null)) root=XElement.Load(reader);
                long version=Integer(Field(root,"schemaVersion"));
                // Schema 1 gets its own message and is not migrated; any version other than 2 is
                // refused.
                if(version==1) throw new StateValidationException("Schema 1 non supportato: manca la provenienza account. Nessuna migrazione automatica; conservare lo storico e preparare un nuovo batch separato.");
                if(version!=2) throw new StateValidationException("Versione schema del JSON non supportata.");
                Members(root,"schemaVersion","accountBindingSha256","zones");
                XElement binding=Field(root,"accountBindingSha256");
                // Only lowercase hex is accepted, which matches what StateFile.Hash produces;
                // uppercase digits fail.
                if((string)binding.Attribute("type")=="null") Type(binding,"null"); else Require(Regex.IsMatch(StringValue(binding),@"\A[0-9a-f]{64}\z"));
                XElement zonesElement=Field(root,"zones"); Type(zonesElement,"array");
                // Both sets ignore case, so "a.zone" and "A.ZONE" in one batch count as a
                // duplicate.
                List<ZoneState> zones=new List<ZoneState>(); HashSet<string> names=new HashSet<string>(StringComparer.OrdinalIgnoreCase); HashSet<string> domains=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach(XElement item in zonesElement.Elements())
                {
                    Require(item.Name=="item"); Members(item,"fileName","domain","size","sha256","status","nameservers","failure");
                    string name=StringValue(Field(item,"fileName"));
                    // The name must be a bare file name ending in ".zone" (any case) and unique in
                    // the batch; Add returns false on a repeat.
                    Require(name.IndexOfAny(Path.GetInvalidFileNameChars())<0 && name.EndsWith(".zone",StringComparison.OrdinalIgnoreCase) && names.Add(name));
                    string domain=StringValue(Field(item,"domain")); Require(domains.Add(domain));
                    long size=Integer(Field(item,"size")); Require(size>=0);
                    string sha=StringValue(Field(item,"sha256")); Require(Regex.IsMatch(sha,@"\A[0-9a-f]{64}\z"));
                    string status=Choice(Field(item,"status"),"NotProcessed","Success","Failed");
                    XElement ns=Field(item,"nameservers"); Type(ns,"array"); foreach(XElement value in ns.Elements()){Require(value.Name=="item");StringValue(value);}                    XElement failure=Field(item,"failure");
                    if(status=="Failed") ValidateFailure(failure); else Type(failure,"null");
                    // NotProcessed needs an empty nameserver list and Success needs at least one
                    // entry; Failed accepts either.
                    if(status=="NotProcessed")Require(!ns.HasElements); if(status=="Success")Require(ns.HasElements);
                    zones.Add(new ZoneState(name,domain,size,sha,status,ns.Elements().Select(x=>x.Value)));
                }
                return new StateDocument(root,zones,StateFile.Hash(bytes));
            }
            catch(StateValidationException){throw;}
            catch(Exception exception) when(exception is XmlException||exception is ArgumentException||exception is FormatException||exception is OverflowException)
            {throw new StateValidationException("Il file di stato non contiene un JSON valido conforme allo schema 2.");}
        }
        /// <summary>
        /// A failure object needs exactly these eight members; the four enum-like fields must match
        /// one allowed value exactly, ordinal.
        /// </summary>
        private static void ValidateFailure(XElement failure)
        {
            Members(failure,"source","certainty","scope","operation","failureKind","cloudflareCode","httpStatusCode","message");
            Choice(Field(failure,"source"),"Cloudflare","External"); Choice(Field(failure,"certainty"),"Explicit","Unknown"); Choice(Field(failure,"scope"),"Zone","Session"); Choice(Field(failure,"operation"),"CreateZone","ImportZoneFile");
            StringValue(Field(failure,"failureKind")); StringValue(Field(failure,"message"));
            foreach(string name in new[]{"cloudflareCode","httpStatusCode"})
            {
                XElement value=Field(failure,name);
                // Both codes may be JSON null or an integer in the form Integer accepts.
                if((string)value.Attribute("type")=="null") Type(value,"null"); else Integer(value);
            }
        }
        /// <summary>
        /// Checks that the bytes hold one top-level object with only JSON whitespace after it. For
        /// example, `{"a":1} {}` fails because the second object is not whitespace.
        /// </summary>
        private static void RequireSingleObject(byte[] bytes,int offset)
        {
            while(offset<bytes.Length && IsJsonWhitespace(bytes[offset])) offset++;
            Require(offset<bytes.Length && bytes[offset]==(byte)'{');
            int depth=0; bool inString=false; bool escaped=false;
            for(int i=offset;i<bytes.Length;i++)
            {
                byte value=bytes[i];
                if(inString)
                {
                    // A backslash inside a string makes the next byte literal, so in "x\"{" the
                    // quote and brace do not end the string or change the depth.
                    if(escaped) escaped=false;
                    else if(value==(byte)'\\') escaped=true;
                    else if(value==(byte)'"') inString=false;
                    continue;
                }
                if(value==(byte)'"') inString=true;
                else if(value==(byte)'{' || value==(byte)'[') depth++;
                else if(value==(byte)'}' || value==(byte)']')
                {
                    depth--;
                    // The depth falls back to zero only when the outer object closes, because the
                    // scan starts at its '{'.
                    if(depth==0)
                    {
                        for(int rest=i+1;rest<bytes.Length;rest++) Require(IsJsonWhitespace(bytes[rest]));
                        return;
                    }
                }
            }
            // Reached when the outer object is never closed, for example when the input is cut
            // short.
            Require(false);
        }
        private static bool IsJsonWhitespace(byte value)
        {return value==0x20||value==(byte)'\t'||value==(byte)'\r'||value==(byte)'\n';}
        /// <summary>
        /// Every zone starts as NotProcessed with no nameservers, no failure and no account
        /// binding. Duplicate names or invalid hashes make the read-back in ValidateGenerated
        /// throw.
        /// </summary>
        public static StateDocument Create(IEnumerable<ZoneSnapshot> snapshots)
        {
            XElement zones=new XElement("zones",new XAttribute("type","array"));
            foreach(ZoneSnapshot snapshot in snapshots)
            zones.Add(new XElement("item",new XAttribute("type","object"),Value("fileName","string",snapshot.FileName),Value("domain","string",snapshot.Domain),Value("size","number",snapshot.Size.ToString(CultureInfo.InvariantCulture)),Value("sha256","string",snapshot.Sha256),Value("status","string","NotProcessed"),new XElement("nameservers",new XAttribute("type","array")),new XElement("failure",new XAttribute("type","null"))));
            return ValidateGenerated(new XElement("root",new XAttribute("type","object"),Value("schemaVersion","number","2"),new XElement("accountBindingSha256",new XAttribute("type","null")),zones));
        }
        /// <summary>
        /// Returns indented JSON text with no BOM.
        /// </summary>
        public string Format() {return Format(root);}
        public StateDocument WithTerminalResult(string fileName, IEnumerable<string> nameservers, StateFailure failure)
        {
            XElement updatedRoot=new XElement(root);
            // The lookup compares names exactly with case, and Single throws
            // InvalidOperationException if no zone matches. The status check lets each zone
            // receive a terminal result only once.
            XElement zone=updatedRoot.Element("zones").Elements().Single(z=>z.Element("fileName").Value==fileName); Require(zone.Element("status").Value=="NotProcessed");
            zone.Element("status").Value=failure==null?"Success":"Failed";
            zone.Element("nameservers").ReplaceWith(new XElement("nameservers",new XAttribute("type","array"),nameservers.Select(ns=>Value("item","string",ns))));
            zone.Element("failure").ReplaceWith(failure==null?new XElement("failure",new XAttribute("type","null")):new XElement("failure",new XAttribute("type","object"),Value("source","string",failure.Source),Value("certainty","string",failure.Certainty),Value("scope","string",failure.Scope),Value("operation","string",failure.Operation),Value("failureKind","string",failure.Kind),NullableNumber("cloudflareCode",failure.CloudflareCode),NullableNumber("httpStatusCode",failure.HttpStatusCode),Value("message","string",failure.Message)));
            // The read-back rejects a success with no nameservers, and any failure field that is
            // blank or outside its allowed values.
            return ValidateGenerated(updatedRoot);
        }
        /// <summary>
        /// An unbound document accepts any account; a bound one accepts only an id that hashes to
        /// the stored binding.
        /// </summary>
        public void RequireAccount(string accountId)
        {if(AccountBindingSha256!=null && AccountBindingSha256!=StateFile.AccountBinding(accountId)) throw new StateValidationException("Il batch è vincolato a un altro account Cloudflare. Selezionare l'account originale; il binding non può essere cambiato.");}
        public StateDocument WithAccountBinding(string accountId)
        {
            // Binding again to the same account gives an equal binding; a different account throws
            // before anything is changed.
            RequireAccount(accountId); XElement updated=new XElement(root);
            updated.Element("accountBindingSha256").ReplaceWith(Value("accountBindingSha256","string",StateFile.AccountBinding(accountId)));
            return ValidateGenerated(updated);
        }
        /// <summary>
        /// Formats and parses again so that generated documents pass exactly the same checks as
        /// files read from disk; the UTF-8 copy is wiped afterwards.
        /// </summary>
        private static StateDocument ValidateGenerated(XElement root)
        {byte[] encoded=Encoding.UTF8.GetBytes(Format(root)); try{return Read(encoded);} finally{StateFile.Clear(encoded);}}
        private static XElement NullableNumber(string name, int? value) {return value==null?new XElement(name,new XAttribute("type","null")):Value(name,"number",value.Value.ToString(CultureInfo.InvariantCulture));}
        /// <summary>
        /// GetBuffer can be larger than Length, so only Length bytes are decoded, but the whole
        /// buffer is wiped.
        /// </summary>
        private static string Format(XElement element)
        {using(MemoryStream memory=new MemoryStream())
            try
            {
                using(XmlDictionaryWriter writer=JsonReaderWriterFactory.CreateJsonWriter(memory,new UTF8Encoding(false),false,true,"  ")) WriteElement(writer,element);
                return Encoding.UTF8.GetString(memory.GetBuffer(),0,checked((int)memory.Length));
            }
            finally {StateFile.Clear(memory.GetBuffer());}}
        /// <summary>
        /// Writes the "type" attribute again for each element so the JSON writer keeps the JSON
        /// kind; null elements are written with no content.
        /// </summary>
        private static void WriteElement(XmlWriter writer, XElement element)
        {
            string type=(string)element.Attribute("type"); writer.WriteStartElement(element.Name.LocalName); writer.WriteAttributeString("type",type);
            if(type=="object"||type=="array") foreach(XElement child in element.Elements())WriteElement(writer,child); else if(type!="null") writer.WriteString(element.Value);
            writer.WriteEndElement();
        }
        private static XElement Value(string name,string type,string value) {return new XElement(name,new XAttribute("type",type),value);}
        /// <summary>
        /// An equal count plus exactly one of each name means no member is missing, repeated or
        /// extra.
        /// </summary>
        private static void Members(XElement element, params string[] names)
        {Type(element,"object"); Require(element.Elements().Count()==names.Length); foreach(string name in names) Field(element,name);}
        /// <summary>
        /// A member that appears more than once is rejected, not resolved by picking one.
        /// </summary>
        private static XElement Field(XElement parent,string name){XElement[] fields=parent.Elements(name).ToArray(); Require(fields.Length==1); return fields[0];}
        /// <summary>
        /// Scalar values may not have child elements, and null must be empty.
        /// </summary>
        private static void Type(XElement element,string expected){Require((string)element.Attribute("type")==expected);if(expected!="array"&&expected!="object") Require(!element.HasElements);if(expected=="null")Require(element.Value.Length==0);}
        private static string StringValue(XElement element){Type(element,"string"); Require(!string.IsNullOrWhiteSpace(element.Value)); return element.Value;}
        private static string Choice(XElement element,params string[] values){string value=StringValue(element);Require(values.Contains(value,StringComparer.Ordinal));return value;}
        /// <summary>
        /// Accepts only plain decimal integers: "-5" and "0" pass, while "007", "1.0" and "1e3"
        /// fail. A value too large for long makes Parse overflow, and Read reports that as a schema
        /// error.
        /// </summary>
        private static long Integer(XElement element){Type(element,"number");Require(Regex.IsMatch(element.Value,@"\A-?(0|[1-9][0-9]*)\z"));return long.Parse(element.Value,CultureInfo.InvariantCulture);}
        /// <summary>
        /// Every structural failure gives the same generic message, without saying which check
        /// failed.
        /// </summary>
        private static void Require(bool condition){if(!condition)throw new StateValidationException("Struttura o valori del file di stato non validi per lo schema 2.");}
    }
    /// <summary>
    /// Helpers for hashing, wiping buffers, reading and writing state files.
    /// </summary>
    internal static class StateFile
    {
        public const string FileName="CFBatchImporter.state.json";
        /// <summary>
        /// The digest becomes lowercase hex without dashes; for example, bytes AB CD become "abcd".
        /// </summary>
        public static string Hash(byte[] bytes){using(SHA256 sha=SHA256.Create())return FormatAndClearHash(sha.ComputeHash(bytes));}
        public static string Hash(Stream stream){using(SHA256 sha=SHA256.Create())return FormatAndClearHash(sha.ComputeHash(stream));}
        private static string FormatAndClearHash(byte[] hash)
        {try{return BitConverter.ToString(hash).Replace("-","").ToLowerInvariant();} finally{Clear(hash);}}
        internal static void Clear(byte[] bytes){if(bytes!=null)Array.Clear(bytes,0,bytes.Length);}
        /// <summary>
        /// The id is trimmed and lowercased before hashing, so " ABC " and "abc" give the same
        /// binding. A blank id throws ArgumentException.
        /// </summary>
        public static string AccountBinding(string accountId)
        {if(String.IsNullOrWhiteSpace(accountId))throw new ArgumentException("accountId");byte[] bytes=Encoding.UTF8.GetBytes(accountId.Trim().ToLowerInvariant());try{return Hash(bytes);}finally{Clear(bytes);}}
        /// <summary>
        /// The file bytes are wiped after parsing, whether it succeeds or fails.
        /// </summary>
        public static StateDocument ReadDocument(string path){byte[] bytes=File.ReadAllBytes(path);try{return StateDocument.Read(bytes);}finally{Clear(bytes);}}
        public static bool Exists(string path)
        {
            // Distinguishes "state file absent" from an unreadable file:
            // only a missing file or directory counts as absent.
            try {File.GetAttributes(path);return true;}
            catch(FileNotFoundException) {return false;}
            catch(DirectoryNotFoundException) {return false;}
        }
        /// <summary>
        /// Flush(true) pushes the data to disk before the rename. File.Move throws if the target
        /// already exists. The cleanup in finally removes the temp file only if the move did not
        /// happen.
        /// </summary>
        public static void CreateNew(string path,StateDocument document)
        {
            // Random temp name + create-new, so no existing file is overwritten.
            string temp=Path.Combine(Path.GetDirectoryName(path),
                ".CFBatchImporter-"+Guid.NewGuid().ToString("N")+".tmp");
            byte[] bytes=null;
            try {
                bytes=new UTF8Encoding(false).GetBytes(document.Format());
                using(FileStream stream=new FileStream(temp,FileMode.CreateNew,
                    FileAccess.Write,FileShare.None))
                {
                    stream.Write(bytes,0,bytes.Length);
                    stream.Flush(true);
                }
                File.Move(temp,path);
            }
            finally
            {
                Clear(bytes);
                try {File.Delete(temp);} catch(IOException) {}
                catch(UnauthorizedAccessException) {}
            }
        }
        /// <summary>
        /// File.Replace needs the current file to exist, so a first save goes through CreateNew.
        /// The temp file is itself written by CreateNew, through its own temp name.
        /// </summary>
        public static void Replace(string path,StateDocument document)
        {
            // The complete new file is first published under a random temp name
            // in the same folder, then swapped in place of the current one.
            string temp=Path.Combine(Path.GetDirectoryName(path),
                ".CFBatchImporter-"+Guid.NewGuid().ToString("N")+".tmp");
            try {
                CreateNew(temp,document);
                File.Replace(temp,path,null);
            }
            finally
            {
                try {File.Delete(temp);} catch(IOException) {}
                catch(UnauthorizedAccessException) {}
            }
        }
    }
    /// <summary>
    /// Failure details supplied to WithTerminalResult; they are checked only when that method reads
    /// the generated document back.
    /// </summary>
    internal sealed class StateFailure
    {
        public string Source { get; private set; }
        public string Certainty { get; private set; }
        public string Scope { get; private set; }
        public string Operation { get; private set; }
        public string Kind { get; private set; }
        public int? CloudflareCode { get; private set; }
        public int? HttpStatusCode { get; private set; }
        public string Message { get; private set; }
        public StateFailure(string source,string certainty,string scope,string operation,string kind,int? cloudflareCode,int? httpStatusCode,string message)
        {Source=source;Certainty=certainty;Scope=scope;Operation=operation;Kind=kind;CloudflareCode=cloudflareCode;HttpStatusCode=httpStatusCode;Message=message;}
    }
}
