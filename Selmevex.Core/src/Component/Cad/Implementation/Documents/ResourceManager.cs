using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Drawing;
using System;
using System.Xml.Serialization;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Framework.Implementation.Utility;


namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    /// <summary>
    /// Manages external resources added to a document by custom actions etc
    /// </summary>
    [Serializable]
    public class ResourceManager : IResourceManager
    {
        /// <summary>
        /// Add the image and return a key to look it up.
        /// </summary>
        /// <param name="actionId">Id of the custom action that created the image</param>
        /// <param name="name">Name the image.</param>
        /// <param name="imageFile">Full path to the image file to be associated with an id</param>
        /// <returns></returns>
        public int AddImage(int actionId, string name, string imageFile)
        {
            // See if this resource already exists
            foreach (KeyValuePair<int, ResourceImage> pair in imageResourceList)
            {
                ResourceImage dr = pair.Value;
                // A null stored name or a null argument makes this throw or match unexpectedly.
                if (dr.Name.CompareTo(name) == 0)
                {
                    return dr.Id;
                }
            }

            // Create a unique id
            int newId = GetUniqueImageId();
            var resource = new ResourceImage(actionId, newId, name, imageFile);
            imageResourceList.Add(newId, resource);
            return newId;
        }


        /// <summary>
        /// Add the image and return a key to look it up.
        /// </summary>
        /// <param name="actionId">Action Id associated with the resource</param>
        /// <param name="id"></param>
        /// <param name="name">Name the image.</param>
        /// <param name="data">Image as byte array</param>
        /// <returns></returns>
        public void AddImage(int actionId, int id, string name, byte[] data)
        {
            var resource = new ResourceImage(actionId, id, name, data);
            imageResourceList.Add(id, resource);
        }

        /// <summary>
        /// Retrieve a resource
        /// </summary>
        /// <param name="id">Unique resource</param>
        /// <returns></returns>
        public ResourceImage GetImage(int id)
        {
            // Make sure we have this id
            if (!imageResourceList.ContainsKey(id))
            {
                // Missing ids throw rather than return null.
                throw new Exception("Could not get image resource");
            }
            return imageResourceList[id];
        }

        /// <summary>
        /// Return a list of images handled by the action
        /// </summary>
        /// <param name="actionId">The action id</param>
        /// <returns></returns>
        public List<ResourceImage> GetImageList(int actionId)
        {
            var imagelist = new List<ResourceImage>();

            foreach (KeyValuePair<int, ResourceImage> pair in imageResourceList)
            {
                if (pair.Value.ActionId == actionId)
                {
                    imagelist.Add(pair.Value);
                }
            }
            return imagelist;
        }

        /// <summary>
        /// Linear scan from 0, so the cost grows with the number of stored ids.
        /// </summary>
        private int GetUniqueImageId()
        {
            for (int id = 0; id < int.MaxValue; id++)
            {
                // Make sure we don't go over max id value
                if (id == int.MaxValue - 1)
                {
                    throw new Exception("Could not create image resource id");
                }

                if (!imageResourceList.ContainsKey(id))
                {
                    return id; // Id is not in use
                }
            }
            return 0;
        }

        /// <summary>
        /// Delete any resources created for the specified action
        /// </summary>
        /// <param name="actionId"></param>
        private void DeleteExistingImages(int actionId)
        {
            // Ids are collected first because removing entries while enumerating the dictionary
            // would throw.
            var deleteIdList = new List<int>();
            foreach (KeyValuePair<int, ResourceImage> pair in imageResourceList)
            {
                if (pair.Value.ActionId == actionId)
                {
                    deleteIdList.Add(pair.Value.Id);
                }
            }
            foreach (int id in deleteIdList)
            {
                imageResourceList.Remove(id);
            }
        }

        /// <summary>
        /// Writes only the ResourceImage children; the caller writes the enclosing element.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            // This should be "Resources"

            // Write each image resource
            foreach (KeyValuePair<int, ResourceImage> pair in imageResourceList)
            {
                ResourceImage drw = pair.Value;

                // Child order ActionId, Id, Name, Image must match ReadXml, which reads them
                // forward in that sequence.
                writer.WriteStartElement("ResourceImage");

                writer.WriteStartElement("ActionId");
                writer.WriteString(drw.ActionId.ToString());
                writer.WriteEndElement();

                writer.WriteStartElement("Id");
                writer.WriteString(drw.Id.ToString());
                writer.WriteEndElement();

                writer.WriteStartElement("Name");
                writer.WriteString(drw.Name);
                writer.WriteEndElement();

                writer.WriteStartElement("Image");
                Image im = drw.TheImage;
                XmlHelpers.WriteImageAsBase64Png(writer, im);
                writer.WriteEndElement();

                writer.WriteEndElement();

            }
        }

        /// <summary>
        /// Reads until the Resources end tag or an empty Resources element, leaving the reader
        /// positioned on it.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {

            do
            {
                // At this point we have started the Resources element ("Resources")

                string nodeName = reader.Name;

                if (nodeName == "Resources")
                {
                    // This is the end of the resource list
                    if (reader.NodeType == XmlNodeType.EndElement || reader.IsEmptyElement)
                        break;
                }

                    // Look for an opening of the image resource to restore
                else if (reader.NodeType == XmlNodeType.Element && nodeName == "ResourceImage")
                {

                    // Read resource action id
                    reader.ReadToFollowing("ActionId");
                    // Each ReadToFollowing searches forward, so a missing element would pull in a
                    // later record's value.
                    int actionId = reader.ReadElementContentAsInt();

                    // Read resource id
                    reader.ReadToFollowing("Id");
                    int id = reader.ReadElementContentAsInt();

                    // Read resource name
                    reader.ReadToFollowing("Name");
                    string name = reader.ReadElementContentAsString();

                    // Read resource image as a base64 string
                    reader.ReadToFollowing("Image");
                    using (var ms = new MemoryStream())
                    {
                        var buffer = new byte[1000];
                        int sRead = 0;

                        using (var writer = new System.IO.BinaryWriter(ms))
                        {
                            // Decoding 50 bytes at a time; the 1000-byte buffer is larger than
                            // needed.
                            while ((sRead = reader.ReadElementContentAsBase64(buffer, 0, 50)) > 0)
                            {
                                writer.Write(buffer, 0, sRead);
                            }


                            // GetBuffer returns the whole backing array, which can be longer than
                            // the bytes written.
                            AddImage(actionId, id, name, ms.GetBuffer());
                        }
                    }
                }

            } while (reader.Read());
        }

        /// <summary>
        /// Clears all of the resources
        /// </summary>
        public void Clear()
        {
            imageResourceList.Clear();
        }

        /// <summary>
        /// Tidy up the images.
        /// </summary>
        /// <param name="actionId">Action id of the images to be deleted</param>
        public void Purge(int actionId)
        {
            DeleteExistingImages(actionId);
        }

        #region Member variables
        readonly private Dictionary<int, ResourceImage> imageResourceList = new Dictionary<int, ResourceImage>();


        #endregion
    }
}
