using System;
using Selmevex.Core.Framework.Documents.Script.Commands;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Documents.Script.CommandArgs
{
    /// <summary>
    /// Base class for commands that are based upon fingerprints
    /// </summary>
    /// <remarks>
    /// <para>
    /// For all the design gurus out there yes this seems like it should be inverted and
    /// the CadCommandArgs should be in here as well... however there are forces that prevent that
    /// On the one hand we have a client that does not have the framework dll anymore and on
    /// top of this the class hierarchy is already defined so there is a long pull to get
    /// it fixed. Another thing to consider is the need to share the fingerprint code
    /// without sharing the framework code.
    /// </para>
    /// </remarks>
    public abstract class FingerprintBasedCommandArgs : CadCommandArgs, IFingerprintBasedArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="T:FingerprintBasedCommandArgs"/> class.
        /// </summary>
        /// <param name="commandName">Name of the command.</param>
        protected FingerprintBasedCommandArgs(string commandName) : base(commandName)
        {
        }

        #region IFingerprintBasedArgs Members

        /// <summary>
        /// The result of GetPrimaryId from the CAD component.
        /// </summary>
        /// <value>The primary id.</value>
        public int PrimaryId => this.ActionId;

        /// <summary>
        /// This is the fingerprint of the component being operated upon in the document as created by the
        /// CAD specific fingerprint factory
        /// </summary>
        /// <value></value>
        public ICoreFingerprint Fingerprint { get; set; }

        /// <summary>
        /// Fixes the fingerprint entity ids. This is designed to fix any entity ids in the
        /// fingerprint that could be incorrect. This is done right before the command containing an
        /// entityfingerprint is to be executed since the entity ids in the CadDocument cannot be assumed
        /// to be correct.
        /// </summary>
        /// <param name="cadProduct">The cad product.</param>
        public virtual void FixFingerprintEntityIds(ICadProduct cadProduct)
        {
            // Only entity fingerprints carry ids to fix; other kinds are left unchanged.
            var entityFingerprint = this.Fingerprint as EntityFingerprint;
            if (entityFingerprint != null)
            {
                entityFingerprint.FixEntityId(cadProduct);
            }
        }

        /// <summary>
        /// Adds the missing fingerprint information.  This is designed to add any needed
        /// fingerprint information that may be missing from a fingerprint.  This is done
        /// when processing a script file in case we need information for a more generic
        /// match.
        /// </summary>
        /// <param name="cadProduct">The cad product.</param>
        public virtual void AddMissingFingerprintInformation(ICadProduct cadProduct)
        {
            var entityFingerprint = this.Fingerprint as EntityFingerprint;
            if (entityFingerprint != null)
            {
                entityFingerprint.AddMissingFingerprintInformation(cadProduct);
            }
        }

        #endregion

        #region ICommandArgs Members

        /// <summary>
        /// Compares this object to another to determine if they match
        /// </summary>
        public override bool Matches(ICommandArgs arg)
        {
            IFingerprintBasedArgs fba = arg as IFingerprintBasedArgs;
            if (fba == null)
            {
                return false;
            }

            var otherEntityFingerprint = fba.Fingerprint as EntityFingerprint;
            if (otherEntityFingerprint != null)
            {
                // A direct id comparison is decisive only when both fingerprints are entity
                // fingerprints with ids; otherwise the product compares them below.
                if (otherEntityFingerprint.EntityId.HasValue)
                {
                    var entityFingerprint = this.Fingerprint as EntityFingerprint;
                    if (entityFingerprint != null)
                    {
                        if (entityFingerprint.EntityId.HasValue)
                        {
                            // Here both ids are present, so their equality alone decides the
                            // match.
                            return entityFingerprint.EntityId.Equals(otherEntityFingerprint.EntityId);
                        }
                    }

                }
            }

            // Check for a null cad document
            if (CoreToolkitFactory.Instance.GetCadDocument() == null)
                return false;

            // GetCadDocument is called again here; the cast assumes the returned document is an
            // ICadDocument.
            ICadProduct product = CoreToolkitFactory.Instance.GetCadDocument().GetProduct();

            // Check for a product that can not be found. This will be the case
            // when the framework is trying to match an 'AddXXX' to a 'SaveAsXXX'
            if (product == null)
                return false;

            // let the product determine whether the fingerprints match. This has
            // to be done because they could be CAD specific types of Fingerprints
            // and the Core cannot do the comparing!
            return product.DoBothFingerprintsReferToTheSameEntity(Fingerprint, fba.Fingerprint);
        }
        #endregion

        /// <summary>
        /// Returns a string object that represents this.
        /// </summary>
        /// <returns>string object that represents this</returns>
        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0} Fingerprint='{1}'",
                GetType().Name,
                this.Fingerprint);
        }

    }
}
