/*
 * Stores the animation sequence that a script command carries and converts it to and from script
 * XML. OnReadXml reads a Name element whose attributes give the sequence id and an optional
 * work-instruction binding, then an optional WIBKeyValue element holding the binding's key. It
 * then reads a Steps element whose Step children each hold a named view, a camera flag and a time.
 * It builds the sequence around a frame collection, fills that collection from the steps, and ends
 * it with a null entry. OnWriteXml writes the same elements but skips null frames, and the
 * fingerprint methods pass the product to the view of each non-null frame.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Documents.Animation;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Utility;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.Documents.Script.CommandArgs
{
    public class AnimationCmdArgs : FingerprintBasedCommandArgs, IAnimationCmdArgs
    {
        #region Constructors

        public AnimationCmdArgs(String commandName)
            : base(commandName)
        {
        }

        #endregion

        #region ICommandArgs / CoreCommandArgs overrides

        protected override void OnReadXml(XmlReader reader, Version scriptVersion, IFingerprintCatalog fingerprintCatalog)
        {
            // Frames are collected here and handed to the sequence before any step is read.
            ObservableCollection<IAnimationFrame> frames = new ObservableCollection<IAnimationFrame>();

            reader.ReadToDescendant("Name");

            // All Name attributes must be read before ReadElementContentAsString below, which
            // moves the reader past the element.
            var sequenceId = reader.GetAttribute("SequenceId");
            // A script without SequenceId gets a newly generated id, so reading the same script
            // twice gives two different ids.
            AnimationSequenceId seqId = (sequenceId == null) ? AnimationSequenceId.NewId() : new AnimationSequenceId(sequenceId);

            var workInstructionTableId = reader.GetAttribute("WIBTableId");
            // WIBTableId fills LegacyWorkInstructionTableId; OnWriteXml does not write this
            // attribute.
            if (workInstructionTableId != null)
            {
                LegacyWorkInstructionTableId = new DynamicAttributeId(workInstructionTableId);
            }

            var workInstructionColumnName = reader.GetAttribute("WIBColumnName");
            Type workInstructionKeyType = null;
            // The key's type is read only when a column name is present, because the writer emits
            // the type and the key only for a non-empty binding.
            if (workInstructionColumnName != null)
            {
                var typeString = reader.GetAttribute("WIBKeyValueType");
                workInstructionKeyType = AttributeXmlHelpers.GetTypeFromOptimizedString(typeString);
            }

            var name = reader.ReadElementContentAsString();

            KeyCellBinding workInstructionBinding;
            if (workInstructionColumnName != null)
            {
                reader.ReadToNextSibling("WIBKeyValue");
                // Converts the WIBKeyValue element using the type named by WIBKeyValueType.
                var obj = AttributeXmlHelpers.ConvertValueFromXml(reader, workInstructionKeyType, false);
                // A null or DBNull key gives an empty binding, the same result as having no column
                // name at all.
                if (obj != null && obj != DBNull.Value)
                {
                    workInstructionBinding = new KeyCellBinding(workInstructionColumnName, LinkingText.From(obj));
                }
                else
                {
                    workInstructionBinding = new KeyCellBinding(null, null);
                }
            }
            else
            {
                workInstructionBinding = new KeyCellBinding(null, null);
            }
            Sequence = new AnimationSequence(seqId, name, frames, workInstructionBinding);

            // The reader may already stand on Steps after the reads above; only otherwise does it
            // search the siblings.
            if (!reader.IsStartElement("Steps")) reader.ReadToNextSibling("Steps");
            if (reader.ReadToDescendant("Step"))
            {
                // After each step's end tag the reader is either on the next Step start, which
                // continues the loop at once, or elsewhere. Unless it is on an end tag such as
                // that of Steps, ReadToNextSibling then looks for another Step.
                do
                {
                    // A missing UseThisCamera counts as true, as the initializer below shows.
                    var cameraPref = reader.GetAttribute("UseThisCamera");

                    reader.ReadToDescendant("ContainedView");
                    // The view is built from the ContainedView content, using the current CAD
                    // document and the fingerprint catalog.
                    INamedView view = NamedView.CreateViewFromXml(reader, 
                                                                  scriptVersion,
                                                                  CoreToolkitFactory.Instance.GetCadDocument(),
                                                                  null, // no views just need named
                                                                  fingerprintCatalog,
                                                                  null);
                    //force read of closing contained view
                    while (reader.Name != "ContainedView")
                    {
                        // Advances past whatever the view reader left unread until the
                        // ContainedView end tag is current, so ReadEndElement can consume it.
                        reader.Read();
                    }
                    reader.ReadEndElement();

                    var animationFrame = new AnimationFrame(view)
                    {
                        UseThisCamera = (cameraPref == null || bool.Parse(cameraPref))
                    };
                    //Time element
                    if (!reader.IsStartElement("Time")) reader.ReadToNextSibling("Time");
                    // Time is parsed with the invariant culture to match the writer; for example,
                    // "1.5" gives 1.5 in any locale.
                    animationFrame.Time = double.Parse(reader.ReadElementContentAsString(), CultureInfo.InvariantCulture);

                    frames.Add(animationFrame);
                    //force read of closing element
                    reader.ReadEndElement();
                } while (reader.IsStartElement("Step") || (reader.NodeType != XmlNodeType.EndElement && reader.ReadToNextSibling("Step")));
            }
            
            // A null entry ends every list read here, even an empty one. In this class, OnWriteXml
            // skips nulls and the fingerprint methods use ?., so this entry is not dereferenced.
            frames.Add(null);
        }

        protected override void OnWriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog)
        {
            writer.WriteStartElement("Name");
            writer.WriteAttributeString("SequenceId", Sequence.Id.ToString());

            // The key value is only used, through GetType, inside the blocks that require a
            // non-empty binding.
            var workInstructionValue = Sequence.WorkInstructionBinding.KeyValue;
            if (!Sequence.WorkInstructionBinding.IsEmpty)
            {
                writer.WriteAttributeString("WIBColumnName", Sequence.WorkInstructionBinding.ColumnName);
                writer.WriteAttributeString("WIBKeyValueType", AttributeXmlHelpers.GetOptimizedTypeString(workInstructionValue.GetType()));
            }

            // An empty name writes no text, leaving Name with attributes only.
            if (Sequence.Name != "")
            {
                writer.WriteString(Sequence.Name);
            }
            writer.WriteEndElement();

            // WIBKeyValue is written right after Name, where OnReadXml looks for it as a sibling.
            if (!Sequence.WorkInstructionBinding.IsEmpty)
            {
                writer.WriteStartElement("WIBKeyValue");
                AttributeXmlHelpers.ConvertValueToXmlAndWriteString(writer, workInstructionValue.GetType(), workInstructionValue);
                writer.WriteEndElement();
            }

            writer.WriteStartElement("Steps");
            foreach (IAnimationFrame frame in Sequence.Frames)
            {
                if (frame != null)
                {
                    writer.WriteStartElement("Step");
                    writer.WriteAttributeString("UseThisCamera", frame.UseThisCamera.ToString(CultureInfo.InvariantCulture));
                    writer.WriteStartElement("ContainedView");
                    // Each view is written with its own new empty dictionary.
                    frame.ContainedView.WriteXml(writer, fingerprintCatalog, new Dictionary<DynamicAttributeId, int>());
                    writer.WriteEndElement();

                    writer.WriteElementString("Time", frame.Time.ToString(CultureInfo.InvariantCulture));
                    
                    writer.WriteEndElement();
                }
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Two args match only when the other is also an AnimationCmdArgs and the two sequences are
        /// equal by Equals.
        /// </summary>
        public override bool Matches(ICommandArgs arg)
        {
            var args = arg as AnimationCmdArgs;
            return ((args != null) && Sequence.Equals(args.Sequence));
        }

        /// <summary>
        /// Gives, for example, "AnimationCmdArgs Animation name='Intro'".
        /// </summary>
        public override string ToString()
        {
            return String.Format(CultureInfo.InvariantCulture,
                                 "{0} Animation name='{1}'",
                                 GetType().Name,
                                 Sequence.Name);
        }

        #endregion

        #region IAnimationCmdArgs Members

        public IAnimationSequence Sequence 
        { 
            get; 
            set; 
        }

        /// <summary>
        /// Defaults to InvalidId and is set only by OnReadXml, when a WIBTableId attribute is
        /// present.
        /// </summary>
        public Selmevex.Core.Framework.DynamicObjectModel.DynamicAttributeId LegacyWorkInstructionTableId { get; private set; } = Selmevex.Core.Framework.DynamicObjectModel.DynamicAttributeId.InvalidId;

        #endregion

        #region ICadCommandArgs Members

        /// <summary>
        /// The ?. skips null frames, such as the one OnReadXml appends at the end.
        /// </summary>
        public override void FixFingerprintEntityIds(ICadProduct product)
        {
            foreach (var frame in Sequence.Frames)
            {
                frame?.ContainedView.FixFingerprintEntityIds(product);
            }
        }

        /// <summary>
        /// Skips null frames in the same way as FixFingerprintEntityIds.
        /// </summary>
        public override void AddMissingFingerprintInformation(ICadProduct product)
        {
            foreach (var frame in Sequence.Frames)
            {
                frame?.ContainedView.AddMissingFingerprintInformation(product);
            }
        }

        #endregion
    }
}
