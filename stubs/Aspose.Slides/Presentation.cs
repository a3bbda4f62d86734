// STAND-IN for the Aspose.Slides library, which can't be had here (a paid licence). It holds only
// the members that the site's pages call, written from those callers; the .pptx work is handed on
// to DocumentFormat.OpenXml. A slide thumbnail is a blank picture of the slide's size: rendering a
// slide is a renderer's work and is not rebuilt. There is no licensing in it (see License).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using Aspose.Slides.Export;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace Aspose.Slides
{
    /// <summary>Accepts no licence: the stand-in stays unlicensed and nothing in it depends on one.</summary>
    public class License
    {
        /// <summary>
        /// This stub ignores the path and loads nothing, unlike Aspose.Slides, which reads the
        /// licence file it is given.
        /// </summary>
        public void SetLicense(string licensePath)
        {
        }
    }
}

namespace Aspose.Slides.Export
{
    public enum SaveFormat { Pptx }

    /// <summary>Options of a .pptx save; the stand-in writes every .pptx the same way.</summary>
    public class PptxOptions
    {
    }
}

namespace Aspose.Slides.Util
{
    using Aspose.Slides.Pptx;

    public static class PresentationScanner
    {
        /// <summary>The text frames of every slide, in slide order (the callers ask for no master's frames).</summary>
        public static TextFrameEx[] GetAllTextFrames(PresentationEx presentation, bool withMasters)
        {
            // withMasters is ignored and only frames in slide parts are returned, whereas
            // Aspose.Slides also scans masters and layouts when it is true.
            return presentation.Slides
                .SelectMany(slide => slide.Part.Slide.Descendants<P.TextBody>().Select(body => new TextFrameEx(slide, body)))
                .ToArray();
        }
    }
}

namespace Aspose.Slides.Pptx
{
    /// <summary>A presentation, held in memory so that the file it came from can be saved over.</summary>
    public class PresentationEx
    {
        private const uint FirstSlideId = 256, FirstMasterId = 2147483648;
        private readonly MemoryStream m_stream = new MemoryStream();
        internal readonly PresentationDocument Document;
        internal readonly Dictionary<SlideMasterPart, MasterSlideEx> MasterCopies = new Dictionary<SlideMasterPart, MasterSlideEx>();

        /// <summary>A new presentation that holds one blank slide.</summary>
        public PresentationEx() : this(BlankPresentation()) { }

        public PresentationEx(string path) : this(File.ReadAllBytes(path)) { }

        private PresentationEx(byte[] data)
        {
            m_stream.Write(data, 0, data.Length);
            Document = PresentationDocument.Open(m_stream, true);
        }

        internal PresentationPart Part { get { return Document.PresentationPart; } }

        public SlideExCollection Slides { get { return new SlideExCollection(this); } }

        public MasterSlideExCollection Masters { get { return new MasterSlideExCollection(this); } }

        public DocumentPropertiesEx DocumentProperties { get { return new DocumentPropertiesEx(Document.PackageProperties); } }

        public SlideEx GetSlideById(uint id)
        {
            return Slides.FirstOrDefault(slide => slide.SlideId == id);
        }

        public void Save(string path, SaveFormat format)
        {
            using (var file = File.Create(path))
            {
                Document.Clone(file).Dispose();
            }
        }

        /// <summary>
        /// The options are ignored and the file is written as by the two-argument Save, whose
        /// format argument is not read either; Aspose.Slides applies both.
        /// </summary>
        public void Save(string path, SaveFormat format, PptxOptions options)
        {
            Save(path, format);
        }

        /// <summary>Copies a slide of another presentation to the given place, onto a master of this one.</summary>
        internal SlideEx InsertSlide(int index, SlideEx source, MasterSlideEx master)
        {
            var part = Part.AddNewPart<SlidePart>();
            using (var data = source.Part.GetStream())
            {
                part.FeedData(data);
            }
            var sourceLayouts = source.LayoutSlide.MasterSlide.LayoutParts;
            var layouts = master.LayoutParts;
            var layoutIndex = sourceLayouts.IndexOf(source.Part.SlideLayoutPart);
            foreach (var link in source.Part.Parts)
            {
                if (link.OpenXmlPart is SlideLayoutPart)
                    part.AddPart(layouts[layoutIndex >= 0 && layoutIndex < layouts.Count ? layoutIndex : 0], link.RelationshipId);
                else if (!(link.OpenXmlPart is NotesSlidePart))
                    part.AddPart(link.OpenXmlPart, link.RelationshipId);
            }
            foreach (var link in source.Part.ExternalRelationships)
                part.AddExternalRelationship(link.RelationshipType, link.Uri, link.Id);
            foreach (var link in source.Part.HyperlinkRelationships)
                part.AddHyperlinkRelationship(link.Uri, link.IsExternal, link.Id);

            var list = Part.Presentation.SlideIdList;
            var slideId = new P.SlideId
            {
                Id = NextId(list.Elements<P.SlideId>().Select(s => s.Id.Value), FirstSlideId),
                RelationshipId = Part.GetIdOfPart(part)
            };
            list.InsertAt(slideId, index);
            return new SlideEx(this, slideId);
        }

        /// <summary>Copies a master of another presentation, with its layouts and theme, and lists it.</summary>
        internal int AddMaster(MasterSlideEx source)
        {
            var part = Part.AddPart(source.Part);
            var list = Part.Presentation.SlideMasterIdList;
            // Masters and layouts share one id space.
            var next = NextId(list.Elements<P.SlideMasterId>().Select(m => m.Id.Value)
                .Concat(Part.SlideMasterParts.Where(m => m != part)
                    .SelectMany(m => m.SlideMaster.SlideLayoutIdList.Elements<P.SlideLayoutId>().Select(l => l.Id.Value))), FirstMasterId);
            list.Append(new P.SlideMasterId { Id = next, RelationshipId = Part.GetIdOfPart(part) });
            foreach (var layoutId in part.SlideMaster.SlideLayoutIdList.Elements<P.SlideLayoutId>())
                layoutId.Id = ++next;
            return list.Elements<P.SlideMasterId>().Count() - 1;
        }

        private static uint NextId(IEnumerable<uint> used, uint first)
        {
            return Math.Max(first, used.DefaultIfEmpty(0u).Max() + 1);
        }

        private static byte[] BlankPresentation()
        {
            const string ns = " xmlns:a='http://schemas.openxmlformats.org/drawingml/2006/main' xmlns:r='http://schemas.openxmlformats.org/officeDocument/2006/relationships' xmlns:p='http://schemas.openxmlformats.org/presentationml/2006/main'";
            const string tree = "<p:cSld><p:spTree><p:nvGrpSpPr><p:cNvPr id='1' name=''/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/></p:spTree></p:cSld>";
            const string mapping = "<p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr>";
            Func<string, string> three = s => s + s + s;
            Func<string, string, string> color = (name, rgb) => "<a:" + name + "><a:srgbClr val='" + rgb + "'/></a:" + name + ">";
            const string font = "<a:latin typeface='Calibri'/><a:ea typeface=''/><a:cs typeface=''/>";
            const string fill = "<a:solidFill><a:schemeClr val='phClr'/></a:solidFill>";

            using (var stream = new MemoryStream())
            {
                using (var document = PresentationDocument.Create(stream, DocumentFormat.OpenXml.PresentationDocumentType.Presentation))
                {
                    var presentation = document.AddPresentationPart();
                    var master = presentation.AddNewPart<SlideMasterPart>("rId1");
                    var layout = master.AddNewPart<SlideLayoutPart>("rId1");
                    var theme = master.AddNewPart<ThemePart>("rId2");
                    layout.AddPart(master, "rId1");
                    presentation.AddPart(theme, "rId3");
                    var slide = presentation.AddNewPart<SlidePart>("rId2");
                    slide.AddPart(layout, "rId1");

                    Feed(presentation, "<p:presentation" + ns + "><p:sldMasterIdLst><p:sldMasterId id='" + FirstMasterId + "' r:id='rId1'/></p:sldMasterIdLst>"
                        + "<p:sldIdLst><p:sldId id='" + FirstSlideId + "' r:id='rId2'/></p:sldIdLst><p:sldSz cx='9144000' cy='6858000'/><p:notesSz cx='6858000' cy='9144000'/></p:presentation>");
                    Feed(master, "<p:sldMaster" + ns + ">" + tree + "<p:clrMap bg1='lt1' tx1='dk1' bg2='lt2' tx2='dk2' accent1='accent1' accent2='accent2' accent3='accent3' accent4='accent4' accent5='accent5' accent6='accent6' hlink='hlink' folHlink='folHlink'/>"
                        + "<p:sldLayoutIdLst><p:sldLayoutId id='" + (FirstMasterId + 1) + "' r:id='rId1'/></p:sldLayoutIdLst></p:sldMaster>");
                    Feed(layout, "<p:sldLayout" + ns + " type='blank'>" + tree.Replace("<p:cSld>", "<p:cSld name='Blank'>") + mapping + "</p:sldLayout>");
                    Feed(slide, "<p:sld" + ns + ">" + tree + mapping + "</p:sld>");
                    Feed(theme, "<a:theme" + ns + " name='Blank'><a:themeElements><a:clrScheme name='Blank'>"
                        + color("dk1", "000000") + color("lt1", "FFFFFF") + color("dk2", "1F497D") + color("lt2", "EEECE1")
                        + color("accent1", "4F81BD") + color("accent2", "C0504D") + color("accent3", "9BBB59") + color("accent4", "8064A2")
                        + color("accent5", "4BACC6") + color("accent6", "F79646") + color("hlink", "0000FF") + color("folHlink", "800080")
                        + "</a:clrScheme><a:fontScheme name='Blank'><a:majorFont>" + font + "</a:majorFont><a:minorFont>" + font + "</a:minorFont></a:fontScheme>"
                        + "<a:fmtScheme name='Blank'><a:fillStyleLst>" + three(fill) + "</a:fillStyleLst><a:lnStyleLst>" + three("<a:ln>" + fill + "</a:ln>") + "</a:lnStyleLst>"
                        + "<a:effectStyleLst>" + three("<a:effectStyle><a:effectLst/></a:effectStyle>") + "</a:effectStyleLst><a:bgFillStyleLst>" + three(fill) + "</a:bgFillStyleLst></a:fmtScheme>"
                        + "</a:themeElements></a:theme>");
                }
                return stream.ToArray();
            }
        }

        private static void Feed(OpenXmlPart part, string xml)
        {
            using (var data = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml)))
            {
                part.FeedData(data);
            }
        }
    }

    /// <summary>The slides of a presentation, in presentation order.</summary>
    public class SlideExCollection : IEnumerable<SlideEx>
    {
        private readonly PresentationEx m_presentation;

        internal SlideExCollection(PresentationEx presentation)
        {
            m_presentation = presentation;
        }

        public SlideEx this[int index] { get { return this.ElementAt(index); } }

        public void RemoveAt(int index)
        {
            var slide = this[index];
            slide.Id.Remove();
            m_presentation.Part.DeletePart(slide.Part);
        }

        /// <summary>Copies a slide of another presentation to the end, onto a master of this one.</summary>
        public SlideEx AddClone(SlideEx slide, MasterSlideEx master)
        {
            return m_presentation.InsertSlide(this.Count(), slide, master);
        }

        /// <summary>Copies a slide of another presentation to the given place, with its master (copied once).</summary>
        public SlideEx InsertClone(int index, SlideEx slide)
        {
            var sourceMaster = slide.LayoutSlide.MasterSlide;
            MasterSlideEx master;
            if (!m_presentation.MasterCopies.TryGetValue(sourceMaster.Part, out master))
            {
                master = m_presentation.Masters[m_presentation.Masters.AddClone(sourceMaster)];
                m_presentation.MasterCopies.Add(sourceMaster.Part, master);
            }
            return m_presentation.InsertSlide(index, slide, master);
        }

        public IEnumerator<SlideEx> GetEnumerator()
        {
            return m_presentation.Part.Presentation.SlideIdList.Elements<P.SlideId>()
                .Select(id => new SlideEx(m_presentation, id)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SlideEx
    {
        private readonly PresentationEx m_presentation;
        internal readonly P.SlideId Id;

        internal SlideEx(PresentationEx presentation, P.SlideId id)
        {
            m_presentation = presentation;
            Id = id;
        }

        internal SlidePart Part { get { return (SlidePart)m_presentation.Part.GetPartById(Id.RelationshipId); } }

        public uint SlideId { get { return Id.Id.Value; } }

        /// <summary>The values of the slide's tags.</summary>
        public IEnumerable<string> Tags
        {
            get { return Part.UserDefinedTagsParts.SelectMany(tags => tags.TagList.Elements<P.Tag>()).Select(tag => tag.Val.Value); }
        }

        public LayoutSlideEx LayoutSlide { get { return new LayoutSlideEx(m_presentation, Part.SlideLayoutPart); } }

        /// <summary>A blank picture of the slide's size (at 96 dpi) times the scale.</summary>
        public Bitmap GetThumbnail(float scaleX, float scaleY)
        {
            var size = m_presentation.Part.Presentation.SlideSize;
            // Nothing of the slide is drawn, unlike Aspose.Slides, which renders its content: the
            // picture is white, sized in EMUs divided by 9525 (EMUs per pixel at 96 dpi) times the
            // scale, so the blank 9144000 x 6858000 slide at scale 0.2 gives 192 x 144.
            var bitmap = new Bitmap((int)(size.Cx / 9525 * scaleX), (int)(size.Cy / 9525 * scaleY));
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
            }
            return bitmap;
        }
    }

    public class LayoutSlideEx
    {
        private readonly PresentationEx m_presentation;
        private readonly SlideLayoutPart m_part;

        internal LayoutSlideEx(PresentationEx presentation, SlideLayoutPart part)
        {
            m_presentation = presentation;
            m_part = part;
        }

        public MasterSlideEx MasterSlide { get { return new MasterSlideEx(m_part.SlideMasterPart); } }
    }

    public class MasterSlideEx
    {
        internal readonly SlideMasterPart Part;

        internal MasterSlideEx(SlideMasterPart part)
        {
            Part = part;
        }

        /// <summary>The master's layouts in the order that the master lists them.</summary>
        internal List<SlideLayoutPart> LayoutParts
        {
            get
            {
                return Part.SlideMaster.SlideLayoutIdList.Elements<P.SlideLayoutId>()
                    .Select(layout => (SlideLayoutPart)Part.GetPartById(layout.RelationshipId)).ToList();
            }
        }
    }

    public class MasterSlideExCollection
    {
        private readonly PresentationEx m_presentation;

        internal MasterSlideExCollection(PresentationEx presentation)
        {
            m_presentation = presentation;
        }

        public MasterSlideEx this[int index]
        {
            get
            {
                var id = m_presentation.Part.Presentation.SlideMasterIdList.Elements<P.SlideMasterId>().ElementAt(index);
                return new MasterSlideEx((SlideMasterPart)m_presentation.Part.GetPartById(id.RelationshipId));
            }
        }

        /// <summary>Copies a master of another presentation; returns its index here.</summary>
        public int AddClone(MasterSlideEx master)
        {
            return m_presentation.AddMaster(master);
        }
    }

    public class DocumentPropertiesEx
    {
        private readonly IPackageProperties m_properties;

        internal DocumentPropertiesEx(IPackageProperties properties)
        {
            m_properties = properties;
        }

        public string Title { get { return m_properties.Title; } }

        public string Keywords
        {
            get { return m_properties.Keywords; }
            set { m_properties.Keywords = value; }
        }
    }

    public class TextFrameEx
    {
        private readonly P.TextBody m_body;

        internal TextFrameEx(SlideEx slide, P.TextBody body)
        {
            Slide = slide;
            m_body = body;
        }

        public SlideEx Slide { get; private set; }

        public IEnumerable<ParagraphEx> Paragraphs { get { return m_body.Elements<A.Paragraph>().Select(p => new ParagraphEx(p)); } }
    }

    public class ParagraphEx
    {
        private readonly A.Paragraph m_paragraph;

        internal ParagraphEx(A.Paragraph paragraph)
        {
            m_paragraph = paragraph;
        }

        public IEnumerable<PortionEx> Portions { get { return m_paragraph.Elements<A.Run>().Select(run => new PortionEx(run)); } }
    }

    public class PortionEx
    {
        private readonly A.Run m_run;

        internal PortionEx(A.Run run)
        {
            m_run = run;
        }

        public string Text { get { return m_run.Text == null ? "" : m_run.Text.Text; } }
    }
}
