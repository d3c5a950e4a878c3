/*
 * Compresses the raster images embedded in a PPTX package and writes a new package in which every
 * other part is left byte-for-byte the same. ExecuteAsync either copies the file unchanged in
 * strict lossless mode or hands it to CompressPackageAsync. CompressPackageAsync runs in a fixed
 * order: it indexes and validates the zip, resolves all internal relationships, re-encodes each
 * eligible image through ffprobe and FFmpeg, then rewrites relationship targets and content types
 * for renamed images. It then writes the new archive and reopens it to verify references and
 * hashes. Images that cannot be handled are kept as they are, and each is counted with a warning.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using CyriZa.Mac.Models;
namespace CyriZa.Mac.Compression;
public static class PresentationDocumentService
{ private static readonly XNamespace ContentNs = "http://schemas.openxmlformats.org/package/2006/content-types"; private const long MaxPartBytes = 256L*1024*1024, MaxPackageBytes = 2048L*1024*1024;
 /// <summary>
 /// Checks only the extension, case-insensitively; the file's content is not inspected here.
 /// </summary>
 public static bool IsPresentation(string path) => string.Equals(Path.GetExtension(path),".pptx",StringComparison.OrdinalIgnoreCase);
 /// <summary>
 /// Checks run in this order: cancellation, then rejection of legacy .ppt, then the extension and
 /// existence checks. A missing ".PPT" file therefore gets the legacy-format message rather than
 /// the not-found one.
 /// </summary>
 public static async Task<PresentationDocumentResult> ExecuteAsync(string input, string outputDirectory, string ffmpeg, string ffprobe, ProcessingMode mode, QualityChoice quality, AlphaOutputPolicy alpha, Action<string>? progress = null, CancellationToken cancellationToken = default)
 { cancellationToken.ThrowIfCancellationRequested(); input=Path.GetFullPath(input); if(string.Equals(Path.GetExtension(input),".ppt",StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("不支持旧版 PPT；请使用 PPTX 文件。软件不需要 PowerPoint 或 WPS。");
   if(!IsPresentation(input)||!File.Exists(input)) throw new InvalidDataException("请选择可读取的 PPTX 文件。");
   string output=ImagePolicy.BuildOutputPath(input,outputDirectory,".pptx",null); Directory.CreateDirectory(Path.GetDirectoryName(output)!);
   PresentationDocumentResult result=new PresentationDocumentResult{OutputPath=output,InputBytes=new FileInfo(input).Length};
   // In strict lossless mode, the copy goes to a uniquely named temporary file beside the output
   // and is then moved without overwrite, so an existing file at the output path makes the move
   // throw. The finally block removes the temporary file if the copy or move failed.
   if(mode==ProcessingMode.StrictLossless){ string temporaryCopy=Path.Combine(Path.GetDirectoryName(output)!,".imagezip-copy-"+Guid.NewGuid().ToString("N")); try{ await using(var original=File.OpenRead(input)) await using(var copy=new FileStream(temporaryCopy,FileMode.CreateNew)) await original.CopyToAsync(copy,cancellationToken).ConfigureAwait(false); cancellationToken.ThrowIfCancellationRequested(); File.Move(temporaryCopy,output,false); } finally{ if(File.Exists(temporaryCopy)) File.Delete(temporaryCopy);} result.OutputBytes=result.InputBytes; result.Warnings.Add("严格无损：文档原样复制，不重新编码图片。"); return result; }
   // Both tools are checked only in smart mode, since strict mode returns before reaching here.
   if(string.IsNullOrWhiteSpace(ffmpeg)||!File.Exists(ffmpeg)) throw new FileNotFoundException("智能模式需要 FFmpeg。"); if(string.IsNullOrWhiteSpace(ffprobe)||!File.Exists(ffprobe)) throw new FileNotFoundException("智能模式需要 ffprobe。");
   // The work folder gets a fresh GUID name beside the output and holds the extracted images, the
   // encoded images and the result package; the finally block deletes it all.
   string work=Path.Combine(Path.GetDirectoryName(output)!,".imagezip-ppt-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(work);
   // The package is built as work/result.pptx and moved to the output only after
   // CompressPackageAsync has finished its own verification, so a failed run leaves no output file
   // behind.
   try{ string temporaryCopy=Path.Combine(work,"result.pptx"); await CompressPackageAsync(input,temporaryCopy,work,ffmpeg,ffprobe,quality,alpha,result,progress,cancellationToken).ConfigureAwait(false); cancellationToken.ThrowIfCancellationRequested(); result.OutputBytes=new FileInfo(temporaryCopy).Length; File.Move(temporaryCopy,output); return result; }
   finally{ try{Directory.Delete(work,true);}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){result.Warnings.Add("临时目录清理失败："+work);}
}}
 /// <summary>
 /// Reads the source package once; every ZipArchiveEntry in entries stays bound to this open
 /// archive until the method returns, which is why the copy and hash steps below can still open
 /// them.
 /// </summary>
 private static async Task CompressPackageAsync(string source,string destination,string work,string ffmpeg,string ffprobe,QualityChoice quality,AlphaOutputPolicy alpha,PresentationDocumentResult result,Action<string>? progress,CancellationToken cancellationToken)
 { await using var stream=File.OpenRead(source); using var zip=new ZipArchive(stream,ZipArchiveMode.Read,false); var entries=Index(zip);
   // These three parts are the minimum this method accepts as a presentation package.
   if(!entries.ContainsKey("[Content_Types].xml")||!entries.ContainsKey("ppt/presentation.xml")||!entries.ContainsKey("_rels/.rels")) throw new InvalidDataException("不是有效的 PPTX 演示文稿。");
   // Signatures are refused in two places: a part under _xmlsignatures/ here, and signature
   // content types on the next line. ReadRelationships also refuses signature relationship types.
   if(entries.Keys.Any(n=>n.StartsWith("_xmlsignatures/",StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("此文档带数字签名，不能在保留签名的情况下压缩。");
   // Macro content is detected only by content type substrings in [Content_Types].xml.
   XDocument types=ReadXml(entries["[Content_Types].xml"]); if(types.Root==null||types.Root.Name!=ContentNs+"Types") throw new InvalidDataException("无效的内容类型表。"); if(types.Descendants().Attributes("ContentType").Any(a=>a.Value.IndexOf("digital-signature",StringComparison.OrdinalIgnoreCase)>=0)) throw new InvalidDataException("此文档带数字签名，不能在保留签名的情况下压缩。"); if(types.Descendants().Attributes("ContentType").Any(a=>a.Value.IndexOf("macroEnabled",StringComparison.OrdinalIgnoreCase)>=0||a.Value.IndexOf("vbaProject",StringComparison.OrdinalIgnoreCase)>=0)) throw new InvalidDataException("暂不处理包含宏的演示文稿。");
   // relDocs collects each parsed .rels document so that later edits to relationship elements can
   // be serialized. Every internal target must resolve to an existing part before anything is
   // encoded.
   var relDocs=new Dictionary<string,XDocument>(StringComparer.Ordinal); var relationships=ReadRelationships(entries,relDocs); foreach(var r in relationships) if(!entries.ContainsKey(r.Target)) throw new InvalidDataException("文档存在缺失的内部引用："+r.Target);
   // occupied is seeded with every existing part name and compares case-insensitively, so a new
   // image name never collides with an existing part even when the two names differ only in case.
   var unsafeImages=FindColorKeyImages(entries,relationships); var replacements=new Dictionary<string,string>(StringComparer.Ordinal); var encodedFiles=new Dictionary<string,string>(StringComparer.Ordinal); var occupied=new HashSet<string>(entries.Keys,StringComparer.OrdinalIgnoreCase);
   // An image part referenced from several slides appears once in this list, so it is encoded once
   // and every reference is redirected together.
   var imageParts=relationships.Where(r=>r.IsImage).Select(r=>r.Target).Distinct(StringComparer.Ordinal).ToList(); int number=0;
   foreach(string part in imageParts){ cancellationToken.ThrowIfCancellationRequested(); number++; progress?.Invoke($"处理嵌入图片 {number}/{imageParts.Count}"); string ext=Path.GetExtension(part).ToLowerInvariant(); if(!new[]{".png",".jpg",".jpeg",".bmp",".tif",".tiff"}.Contains(ext)){Preserve(result,part,"不支持的格式（动画/矢量等不转换）");continue;} if(unsafeImages.Contains(part)){Preserve(result,part,"使用透明色键效果，保留避免 JPG 破坏透明区域");continue;}
     // The part is extracted to input-N with its original extension because the parsers and tools
     // below work on files.
     string extracted=Path.Combine(work,"input-"+number+ext); using(var input=entries[part].Open())using(var local=File.Create(extracted))input.CopyTo(local);
     // The product is computed in long so it cannot overflow int; for example, 10000×9000 =
     // 90,000,000 exceeds the 80,000,000 limit and the image is kept.
     try{ if(ext==".png"&&IsAnimatedPng(extracted)){Preserve(result,part,"APNG 动画不展开");continue;} RasterMetadata metadata=ReadRasterMetadata(extracted); if(metadata.PreserveReason!=null){Preserve(result,part,metadata.PreserveReason);continue;} if((long)metadata.Width*metadata.Height>80_000_000){Preserve(result,part,"图片超过 8000 万像素安全限制");continue;}
       ImageFormatInfo info=await new FfprobeRunner().AnalyzeAsync(ffprobe,ffmpeg,extracted,cancellationToken).ConfigureAwait(false); if(!info.IsSupported||info.IsAnimated){Preserve(result,part,"无法安全解码或为动画");continue;}
       // The target format follows only the probed alpha flag: PNG when alpha is present, JPEG
       // otherwise.
       string newExt=info.HasAlpha?".png":".jpg"; string encoded=Path.Combine(work,"output-"+number+newExt); await new FfmpegRunner().ExecuteAsync(ffmpeg,extracted,encoded,info,ProcessingMode.Smart,quality,alpha,false,cancellationToken,true).ConfigureAwait(false);
       // The encoded file must keep the exact pixel size, the format the policy chose and any
       // alpha. Any mismatch throws InvalidDataException, which the catch below turns into a kept
       // original with a warning.
       RasterMetadata encodedMetadata=ReadRasterMetadata(encoded); if(encodedMetadata.Width!=metadata.Width||encodedMetadata.Height!=metadata.Height) throw new InvalidDataException("重新编码改变了像素尺寸。"); if(encodedMetadata.Kind!=(info.HasAlpha?ImageKind.Png:ImageKind.Jpeg)) throw new InvalidDataException("输出格式不符合策略。"); var encodedInfo=await new FfprobeRunner().AnalyzeAsync(ffprobe,ffmpeg,encoded,cancellationToken).ConfigureAwait(false); if(!encodedInfo.IsSupported||encodedInfo.IsAnimated||(info.HasAlpha&&!encodedInfo.HasAlpha))throw new InvalidDataException("输出无法安全解码或丢失透明度。");
       // When the format is unchanged and the new file is not smaller, the original stays. It is
       // counted as preserved, but no warning is added.
       bool sameFormat=info.HasAlpha?ext==".png":ext is ".jpg" or ".jpeg"; if(sameFormat&&new FileInfo(encoded).Length>=entries[part].Length){result.PreservedImages++;continue;}
       // A format change needs a new part name. For example, ppt/media/image1.png becomes
       // ppt/media/image1_imagezip.jpg, then image1_imagezip_2.jpg, _3 and so on while occupied
       // already holds the candidate.
       string replacement=part; if(!sameFormat){string baseName=part[..(part.LastIndexOf('.')>=0?part.LastIndexOf('.'):part.Length)]+"_imagezip"; replacement=baseName+newExt; int suffix=2; while(!occupied.Add(replacement)) replacement=baseName+"_"+suffix+++newExt;}
       // replacements maps the original part to its final name (the same name when the format is
       // kept), and encodedFiles maps that final name to the local encoded file.
       replacements[part]=replacement; encodedFiles[replacement]=encoded; result.ReencodedImages++;
     }catch(OperationCanceledException)
     {throw;}catch(Exception ex) when(ex is ArgumentException or InvalidOperationException or IOException or InvalidDataException or TimeoutException or OverflowException)
     { Preserve(result,part,"处理失败，保留原图："+ex.Message);}
   }
   var rewritten=new HashSet<string>(StringComparer.Ordinal);
   // r.Element is a node inside a document held in relDocs, so setting the attribute edits that
   // document in place. rewritten records which .rels parts must be reserialized.
   foreach(var r in relationships) if(replacements.TryGetValue(r.Target,out string? replacedTarget)&&replacedTarget!=r.Target)
   { r.Element.SetAttributeValue("Target",RelativeTarget(r.RelPart,replacedTarget)); rewritten.Add(r.RelPart); }
   bool contentTypesChanged=false;
   // For each renamed part, any Override naming the old part is removed, because that part is no
   // longer written. An Override with the explicit JPEG or PNG type is then added for the new
   // name.
   foreach(var map in replacements) if(map.Key!=map.Value)
   { types.Root!.Elements(ContentNs+"Override").Where(e=>DecodePartName((string?)e.Attribute("PartName"))==map.Key).Remove();
     types.Root.Add(new XElement(ContentNs+"Override",new XAttribute("PartName","/"+EncodePart(map.Value)),new XAttribute("ContentType",Path.GetExtension(map.Value)==".jpg"?"image/jpeg":"image/png"))); contentTypesChanged=true;
   }
   // Only the changed .rels parts and, if touched, the content type table are reserialized; every
   // other XML part is copied as raw bytes.
   var rewrittenBytes=new Dictionary<string,byte[]>(StringComparer.Ordinal); foreach(string part in rewritten) rewrittenBytes[part]=XmlBytes(relDocs[part]); if(contentTypesChanged) rewrittenBytes["[Content_Types].xml"]=XmlBytes(types);
   using(var output=ZipFile.Open(destination,ZipArchiveMode.Create))
   { foreach(var kv in entries) { cancellationToken.ThrowIfCancellationRequested(); if(replacements.TryGetValue(kv.Key,out string? replacedPart)&&replacedPart!=kv.Key) continue; var entry=output.CreateEntry(kv.Key,CompressionLevel.Optimal); entry.LastWriteTime=kv.Value.LastWriteTime; using var write=entry.Open(); if(rewrittenBytes.ContainsKey(kv.Key)) write.Write(rewrittenBytes[kv.Key],0,rewrittenBytes[kv.Key].Length); else if(encodedFiles.ContainsKey(kv.Key)){ using var encodedStream=File.OpenRead(encodedFiles[kv.Key]); encodedStream.CopyTo(write); } else { using var original=kv.Value.Open(); original.CopyTo(write); } }
     // Renamed images are appended after all original entries, since their names are not among the
     // original keys.
     foreach(string added in encodedFiles.Keys.Where(n=>!entries.ContainsKey(n))) { var entry=output.CreateEntry(added,CompressionLevel.Optimal); using var write=entry.Open(); using var encodedStream=File.OpenRead(encodedFiles[added]); encodedStream.CopyTo(write); }
   }
   // Verification reopens the written file and checks that every internal relationship target now
   // exists.
   using var verify=ZipFile.OpenRead(destination); var verifyEntries=Index(verify); var verifyDocs=new Dictionary<string,XDocument>(); foreach(var r in ReadRelationships(verifyEntries,verifyDocs)) if(!verifyEntries.ContainsKey(r.Target)) throw new InvalidDataException("输出验证失败：图片引用丢失。");
   // Every part that was neither replaced nor reserialized must exist in the output with the same
   // SHA-256 hash as in the input.
   foreach(var kv in entries) if(!replacements.ContainsKey(kv.Key) && !rewrittenBytes.ContainsKey(kv.Key) && (!verifyEntries.ContainsKey(kv.Key) || !Hash(kv.Value).SequenceEqual(Hash(verifyEntries[kv.Key])))) throw new InvalidDataException("输出验证失败：非目标内容发生变化："+kv.Key);
 }
 /// <summary>
 /// Each kept image adds one to the preserved count and one warning of the form part：reason.
 /// </summary>
 private static void Preserve(PresentationDocumentResult result,string part,string reason){result.PreservedImages++;result.Warnings.Add(part+"："+reason);}
 /// <summary>
 /// Builds an ordinal name-to-entry map while rejecting unsafe packages: more than 30,000 entries,
 /// or paths that are empty, rooted, or contain a backslash, colon, percent sign, or an empty, "."
 /// or ".." segment. Size limits use the declared entry lengths (256 MiB per part, 2 GiB in total),
 /// and names that differ only in case are rejected as duplicates.
 /// </summary>
 private static Dictionary<string,ZipArchiveEntry> Index(ZipArchive zip)
 { var map=new Dictionary<string,ZipArchiveEntry>(StringComparer.Ordinal); var caseFolded=new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total=0; if(zip.Entries.Count>30_000) throw new InvalidDataException("文档条目过多。");
   foreach(var e in zip.Entries)
   { string n=e.FullName; if(n.EndsWith("/",StringComparison.Ordinal)&&e.Length==0) continue; if(string.IsNullOrEmpty(n)||n.StartsWith("/",StringComparison.Ordinal)||n.Contains("\\")||n.Contains(":")||n.Contains("%")||n.Split('/').Any(p=>p is ".."or"."or"")) throw new InvalidDataException("文档包含不安全或不支持的部件路径。"); total+=e.Length; if(e.Length>MaxPartBytes||total>MaxPackageBytes||!caseFolded.Add(n)) throw new InvalidDataException("文档过大或有重复部件。"); map.Add(n,e);
   }return map; }
 /// <summary>
 /// Reads XML with a 32 MiB limit on both the entry size and the document size, DTDs prohibited and
 /// no resolver. Whitespace is kept so that reserialized parts change as little as possible.
 /// </summary>
 private static XDocument ReadXml(ZipArchiveEntry entry) { if(entry.Length>32L*1024*1024) throw new InvalidDataException("XML 部件过大。"); using var stream=entry.Open(); using var reader=XmlReader.Create(stream,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=32L*1024*1024}); return XDocument.Load(reader,LoadOptions.PreserveWhitespace); }
 /// <summary>
 /// Reads every .rels part found in a _rels folder at any depth, records each parsed document in
 /// documents, and returns only internal relationships with their targets resolved to part names.
 /// </summary>
 private static List<Relationship> ReadRelationships(Dictionary<string,ZipArchiveEntry> entries,Dictionary<string,XDocument> documents)
 { var rels=new List<Relationship>(); foreach(var name in entries.Keys.Where(n=>(n.StartsWith("_rels/",StringComparison.Ordinal)||n.Contains("/_rels/"))&&n.EndsWith(".rels",StringComparison.Ordinal)))
   { var doc=ReadXml(entries[name]); if(doc.Root==null||doc.Root.Name.LocalName!="Relationships") throw new InvalidDataException("关系文件无效。"); documents.Add(name,doc); var ids=new HashSet<string>(StringComparer.Ordinal);
     // Ids must be unique within one .rels file, and Id, Type and Target must all be present. A
     // relationship counts as an image when its Type ends in "/image"; relationships marked
     // External are not resolved or checked.
     foreach(var el in doc.Root.Elements()) { string? id=(string?)el.Attribute("Id"), type=(string?)el.Attribute("Type"), target=(string?)el.Attribute("Target"); if(string.IsNullOrEmpty(id)||!ids.Add(id)||string.IsNullOrEmpty(type)||string.IsNullOrEmpty(target)) throw new InvalidDataException("关系文件字段无效。"); if(type.IndexOf("/digital-signature/",StringComparison.OrdinalIgnoreCase)>=0) throw new InvalidDataException("文档包含数字签名关系，已停止压缩。"); if(!string.Equals((string?)el.Attribute("TargetMode"),"External",StringComparison.OrdinalIgnoreCase)) rels.Add(new Relationship{RelPart=name,Element=el,Target=ResolveTarget(name,target),IsImage=type.EndsWith("/image",StringComparison.Ordinal)}); }
   } return rels;
 }
 /// <summary>
 /// Maps a .rels part back to the part it describes. "_rels/.rels" gives "" (the package root),
 /// "_rels/a.xml.rels" gives "a.xml", and "ppt/slides/_rels/slide1.xml.rels" gives
 /// "ppt/slides/slide1.xml".
 /// </summary>
 private static string SourcePart(string relPart)=> relPart=="_rels/.rels"?"":relPart.StartsWith("_rels/",StringComparison.Ordinal)?relPart[6..^5]:relPart[..(relPart.LastIndexOf("/_rels/",StringComparison.Ordinal)+1)]+relPart[(relPart.LastIndexOf("/_rels/",StringComparison.Ordinal)+7)..^5];
 /// <summary>
 /// Resolves a target relative to the source part's folder, or from the root when it starts with
 /// "/", decoding each segment. For example, "../media/image1.png" from ppt/slides/slide1.xml gives
 /// ppt/media/image1.png. A ".." that would climb above the root throws.
 /// </summary>
 private static string ResolveTarget(string relPart,string target)
 { if(target.Contains("\\")||target.Contains(":")||target.Contains("?")||target.Contains("#")) throw new InvalidDataException("不支持的内部引用路径。"); string source=SourcePart(relPart); int slash=source.LastIndexOf('/'); var stack=new List<string>(); if(!target.StartsWith("/",StringComparison.Ordinal)&&slash>=0) stack.AddRange(source[..slash].Split('/')); foreach(string part in target.TrimStart('/').Split('/')) { string decoded=Uri.UnescapeDataString(part); if(decoded=="."){continue;} if(decoded=="..") { if(stack.Count==0) throw new InvalidDataException("内部引用越过文档根目录。"); stack.RemoveAt(stack.Count-1); continue; } if(decoded.Length==0||decoded.IndexOfAny(['/','\\',':','\0'])>=0) throw new InvalidDataException("无效内部引用。"); stack.Add(decoded); }
   return string.Join("/",stack);
 }
 /// <summary>
 /// Escapes each path segment separately so that the "/" separators survive.
 /// </summary>
 private static string EncodePart(string name)=> string.Join("/",name.Split('/').Select(Uri.EscapeDataString));
 /// <summary>
 /// Reverses EncodePart on a content type PartName, including its leading slash, so it can be
 /// compared with indexed part names.
 /// </summary>
 private static string DecodePartName(string? name)=> Uri.UnescapeDataString((name??"").TrimStart('/'));
 /// <summary>
 /// Builds a relative reference through two URIs under a placeholder host. For example, source
 /// ppt/slides/slide1.xml and target ppt/media/image1_imagezip.jpg give
 /// "../media/image1_imagezip.jpg".
 /// </summary>
 private static string RelativeTarget(string relPart,string target)
 { Uri b=new("https://package.invalid/"+EncodePart(SourcePart(relPart))),t=new("https://package.invalid/"+EncodePart(target)); return b.MakeRelativeUri(t).ToString(); }
 /// <summary>
 /// Serializes as UTF-8 without a byte order mark and without indentation.
 /// </summary>
 private static byte[] XmlBytes(XDocument document){ var ms=new MemoryStream(); using(var writer=XmlWriter.Create(ms,new XmlWriterSettings{Encoding=new UTF8Encoding(false),Indent=false}))document.Save(writer); return ms.ToArray(); }
 private static byte[] Hash(ZipArchiveEntry entry){ using var s=entry.Open(); using var sha=SHA256.Create(); return sha.ComputeHash(s); }
 /// <summary>
 /// Collects the image parts referenced by a blip element that has a clrChange descendant, matching
 /// the blip's embed attribute against relationship Ids in the same .rels file. Source parts that
 /// are missing or not .xml are skipped.
 /// </summary>
 private static HashSet<string> FindColorKeyImages(Dictionary<string,ZipArchiveEntry> entries,List<Relationship> rels)
 { var result=new HashSet<string>(StringComparer.Ordinal);
   foreach(var group in rels.Where(r=>r.IsImage).GroupBy(r=>r.RelPart)) { string source=SourcePart(group.Key); if(!entries.ContainsKey(source)||!source.EndsWith(".xml",StringComparison.Ordinal)) continue; var doc=ReadXml(entries[source]); foreach(var blip in doc.Descendants().Where(e=>e.Name.LocalName=="blip"&&e.Descendants().Any(d=>d.Name.LocalName=="clrChange"))) foreach(var attr in blip.Attributes().Where(a=>a.Name.LocalName=="embed")) foreach(var rel in group.Where(r=>(string?)r.Element.Attribute("Id")==attr.Value)) result.Add(rel.Target); }
   return result;
 }
 /// <summary>
 /// RelPart is the .rels part that holds Element, and Target is the resolved part name.
 /// </summary>
 private sealed class Relationship{public string RelPart="";public string Target="";public bool IsImage;public XElement Element=null!;}
 /// <summary>
 /// Walks the PNG chunks after the signature check: each step reads the length and type, stops
 /// early on acTL, rejects a length that runs past the file, then skips the data and the 4-byte
 /// CRC, ending at IEND.
 /// </summary>
 private static bool IsAnimatedPng(string path)
 { using var stream=File.OpenRead(path); using var reader=new BinaryReader(stream); if(!reader.ReadBytes(8).SequenceEqual(new byte[]{137,80,78,71,13,10,26,10})) throw new InvalidDataException("PNG 文件签名无效。"); while(stream.Position+12<=stream.Length){var l=reader.ReadBytes(4);uint len=(uint)(l[0]<<24|l[1]<<16|l[2]<<8|l[3]);string t=Encoding.ASCII.GetString(reader.ReadBytes(4));if(t=="acTL")return true;if(len>stream.Length-stream.Position-4)throw new InvalidDataException("PNG 数据损坏。");stream.Seek(len+4,SeekOrigin.Current);if(t=="IEND")break;} return false; }
 /// <summary>
 /// PreserveReason is non-null when the image should be kept unchanged even though it parses.
 /// </summary>
 private sealed record RasterMetadata(int Width,int Height,ImageKind Kind,string? PreserveReason=null);
 private static RasterMetadata ReadRasterMetadata(string path)
 { byte[] bytes=File.ReadAllBytes(path);
   // Width and height are read at offsets 16 and 20, inside the first chunk after the signature.
   // The checked casts throw OverflowException above int.MaxValue, which the caller treats as a
   // kept image. When several flagged chunks occur, the reason from the last one wins.
   if(bytes.Length>=24&&bytes.AsSpan(0,8).SequenceEqual(new byte[]{137,80,78,71,13,10,26,10})) { int width=checked((int)BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(16,4))),height=checked((int)BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(20,4))); string? reason=null; int p=8; while(p+12<=bytes.Length){ uint len=BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(p,4)); if(len>bytes.Length-p-12) throw new InvalidDataException("PNG 数据损坏。"); string ct=Encoding.ASCII.GetString(bytes,p+4,4); if(ct=="acTL") reason="APNG 动画不展开"; if(ct=="iCCP") reason="含 ICC 色彩配置，保留避免颜色管理变化"; if(ct=="eXIf") reason="含 EXIF 元数据，保留避免显示或元数据变化"; p+=(int)len+12; if(ct=="IEND") break; } return CheckedMetadata(width,height,ImageKind.Png,reason); }
   // Walks JPEG markers up to SOS or EOI, skipping fill bytes and the markers that carry no length
   // field. Each SOF marker in C0–CF, minus the three excluded codes, gives the height at data+1
   // and the width at data+3, after the precision byte. A later APP1 Exif or APP2 ICC segment
   // overwrites an earlier reason.
   if(bytes.Length>=4&&bytes[0]==0xff&&bytes[1]==0xd8){ int p=2,w=0,h=0; string? reason=null; while(p<bytes.Length) { if(bytes[p++]!=0xff) throw new InvalidDataException("JPEG 标记无效。"); while(p<bytes.Length&&bytes[p]==0xff) p++; if(p>=bytes.Length) break; int marker=bytes[p++]; if(marker is 0xda or 0xd9) break; if(marker==0x01 || marker is >=0xd0 and <=0xd7) continue; if(p+2>bytes.Length) throw new InvalidDataException("JPEG 数据截断。"); int length=BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(p,2)); if(length<2||p+length>bytes.Length) throw new InvalidDataException("JPEG 数据损坏。"); int data=p+2; if(marker==0xe1&&length>=8&&Encoding.ASCII.GetString(bytes,data,6)=="Exif\0\0") reason="含 EXIF 元数据，保留避免显示或元数据变化"; if(marker==0xe2&&length>=14&&Encoding.ASCII.GetString(bytes,data,12)=="ICC_PROFILE\0") reason="含 ICC 色彩配置，保留避免颜色管理变化"; if(marker is >=0xc0 and <=0xcf&& marker is not 0xc4 and not 0xc8 and not 0xcc) {if(length<8)throw new InvalidDataException("JPEG 尺寸无效。");h=BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(data+1,2));w=BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(data+3,2));} p+=length; } return CheckedMetadata(w,h,ImageKind.Jpeg,reason); }
   // A 12-byte core header stores 16-bit dimensions; headers of 40 bytes or more store 32-bit
   // values, and a negative height (a top-down bitmap) is made positive. Only V5-size headers are
   // checked for the two listed color-space values.
   if(bytes.Length>=26&&bytes[0]==(byte)'B'&&bytes[1]==(byte)'M'){ uint dib=BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(14,4)); int width,height; if(dib==12){width=BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(18,2)); height=BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(20,2));}else if(dib>=40){width=BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(18,4));height=Math.Abs(BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(22,4)));}else throw new InvalidDataException("不支持的 BMP 头。"); string? reason=null; if(dib>=124){if(bytes.Length<138) throw new InvalidDataException("BMP V5 头截断。"); uint cs=BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(70,4)); if(cs==0x4c494e4b||cs==0x4d424544) reason="含嵌入或链接色彩配置，保留避免颜色变化";} return CheckedMetadata(width,height,ImageKind.Bmp,reason); }
   // Only the first image directory is read. Its entries and the following next-directory offset
   // must fit inside the file. Width and height (tags 256 and 257) must be single SHORT or LONG
   // values, and a non-zero next offset marks the file as multi-frame.
   if(bytes.Length>=8&&((bytes[0]=='I'&&bytes[1]=='I')||(bytes[0]=='M'&&bytes[1]=='M'))){bool little=bytes[0]=='I'; ushort U16(int p)=>p<0||p>bytes.Length-2?throw new InvalidDataException("TIFF 数据截断。"):little?BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(p,2)):BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(p,2)); uint U32(int p)=>p<0||p>bytes.Length-4?throw new InvalidDataException("TIFF 数据截断。"):little?BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(p,4)):BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(p,4)); if(U16(2)!=42)throw new InvalidDataException("不支持的 TIFF 变体。"); int offset=checked((int)U32(4)); int count=U16(offset); if(offset<8||offset>bytes.Length-2-count*12-4)throw new InvalidDataException("TIFF 目录无效。"); int width=0,height=0; string? reason=null; for(int i=0;i<count;i++){int e=offset+2+i*12; int tag=U16(e),type=U16(e+2); uint values=U32(e+4); uint value=type==3?U16(e+8):U32(e+8); if(tag==256||tag==257){if(values!=1||(type!=3&&type!=4))throw new InvalidDataException("TIFF 尺寸字段无效。"); if(tag==256)width=checked((int)value); else height=checked((int)value);} if(tag==274&&(values!=1||type!=3||value!=1))reason="含 EXIF 旋转方向，保留避免显示方向改变"; if(tag==34675)reason="含 ICC 色彩配置，保留避免颜色管理变化"; if(tag==34665||tag==34853)reason="含 EXIF 元数据，保留避免元数据变化"; if(tag==330)reason="含子图像目录，保留避免多图数据丢失";} uint next=U32(offset+2+count*12); if(next!=0)reason="多帧图片不展开"; return CheckedMetadata(width,height,ImageKind.Tiff,reason); }
   throw new InvalidDataException("图片签名不符合支持的静态格式。"); }
 /// <summary>
 /// Zero or negative dimensions throw; for example, a JPEG that reaches SOS before any SOF leaves w
 /// and h at 0 and ends here.
 /// </summary>
 private static RasterMetadata CheckedMetadata(int width,int height,ImageKind kind,string? reason) { if(width<=0||height<=0) throw new InvalidDataException("图片像素尺寸无效。"); return new(width,height,kind,reason); }
}
