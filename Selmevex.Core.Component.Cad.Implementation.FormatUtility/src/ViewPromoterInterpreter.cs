using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;

namespace Selmevex.Core.Component.Cad.Implementation.FormatUtility  {

	/// <summary>
	/// An interpreter of 'view promotion expressions'.
	/// </summary>
	/// <remarks>
	/// A view promotion expression use the QueryJs language to determine if a view should be
	/// promoted.  The following variables and functions are surfaced in a 'view' context:
	/// <ul>
	/// <li><code>view.Name</code></li>
	/// <li><code>view.OwnerName</code></li>
	/// <li><code>view.OwnerInstanceName</code></li>
	/// </ul>
	/// For example:
	/// <code>
	/// {{{ view.OwnerName != 'Drawings' }}}
	/// </code>
	/// Advanced users can also specify a regular expression which will match the owning component name.
	/// </remarks>
	public class ViewPromoterInterpreter {
		/// <summary>
		/// Initializes a new instance of the <see cref="ViewPromoterInterpreter"/> class.
		/// </summary>
		/// <param name="viewPromotionSetting">The value of the setting.</param>
		/// <exception cref="System.Exception">Unable to initialize View Promotion Expression: + ex.Message</exception>
		public ViewPromoterInterpreter(string viewPromotionSetting) {
			try {
				if (viewPromotionSetting == null) {
					throw new ArgumentException("View promotion pattern cannot be null.", nameof(viewPromotionSetting));
				}

				// Leading whitespace is allowed before "{{{", but the setting must end exactly
				// with "}}}". Any other non-empty setting is compiled as a regular expression
				// instead.
				if (viewPromotionSetting.Trim().StartsWith("{{{") && viewPromotionSetting.EndsWith("}}}")) {
					// The parser is bound to this optimizer, which resolves attribute names
					// through GetAttributeId when the expression is parsed.
					QueryJsOptimizer viewOwnerQuery = new QueryJsOptimizer(GetAttributeId, GetAttributeValue, TopLevelObjectFunc, ObjectCollectionFunc, AttributeNamesFunc, GenerateAnnotationImageFunc);
					var queryParser = new QueryJsParser(viewOwnerQuery);
					statement = queryParser.Parse(viewPromotionSetting);

					interpreter = new QueryJsInterpreter(GetAttributeId, GetAttributeValue, GenerateImageFunc, TopLevelObjectFunc, ObjectCollectionFunc, AttributeNamesFunc, GenerateAnnotationImageFunc);
					// Only bool results are allowed, which keeps the cast in ShouldViewBePromoted
					// valid.
					interpreter.SetAllowedReturnTypes(new Type[] { typeof(bool) });
					// Every expression runs against this single shared object. GetAttributeValue
					// checks for it by reference and answers from the current* fields.
					interpreter.ObjectContext = DummyObjectContext;
				} else if (!string.IsNullOrEmpty(viewPromotionSetting)) {
					// An empty setting builds neither a regex nor an interpreter, so
					// ShouldViewBePromoted always returns false.
					this.regex = new Regex(viewPromotionSetting, RegexOptions.Compiled);
				}
			} catch (Exception ex) {
				// Every setup failure is wrapped, including the null check above and regex syntax
				// errors, so callers only see a plain Exception with the cause as InnerException.
				throw new Exception("Unable to initialize View Promotion Expression:  " + ex.Message, ex);
			}

			// In this environment an expression can only read the three view attributes. These
			// callbacks throw if an expression reaches any other object, collection or image
			// feature.
			IDynamicObject TopLevelObjectFunc(DynamicObjectTypeId objectTypeId) {
				throw new NotImplementedException("Cannot get top level object in this environment.");
			}

			IEnumerable<IDynamicObject> ObjectCollectionFunc(DynamicObjectTypeId objectTypeId) {
				throw new NotImplementedException("Cannot get object collections in this environment.");
			}

			string[] AttributeNamesFunc(DynamicObjectTypeId objectTypeId) {
				throw new NotImplementedException("Cannot get attribute names in this environment.");
			}

			Bitmap GenerateAnnotationImageFunc(ICadGdtAnnotation annotation) {
				throw new NotImplementedException("Cannot generate annotation images in this environment.");
			}

			Bitmap GenerateImageFunc(IDynamicObject dynamicObject, int arg2, int arg3, int arg4, int arg5, int arg6, RenderMode renderMode, bool? arg8) {
				throw new NotImplementedException("Cannot generate images in this environment.");
			}
		}

		/// <summary>
		/// Internal function to get the specified attribute value of a particular Object.
		/// </summary>
		/// <param name="dynamicObject">Object for which attribute value is required.</param>
		/// <param name="attributeId">The unique identifier of attribute for which value is required.</param>
		/// <returns>Value of specified attribute for given object.</returns>
		private object GetAttributeValue(IDynamicObject dynamicObject, DynamicAttributeId attributeId) {
			// This is a reference comparison with the static DummyView, the only object handed to
			// the interpreter.
			if (dynamicObject != DummyObjectContext) {
				throw new Exception("Unsupported object or object type.");
			}

			// The values come from the fields set by the latest ShouldViewBePromoted call, not
			// from the object itself.
			if (attributeId == NameId) {
				return currentViewName;
			}

			if (attributeId == OwnerNameId) {
				return currentOwningComponentName;
			}

			if (attributeId == OwnerInstanceNameId) {
				return currentOwningInstanceName;
			}

			throw new Exception("Unsupported attribute.");
		}

		/// <summary>
		/// Get DynamicAttributeId of specified attribute and type.
		/// </summary>
		/// <param name="objectTypeId">Type of Attribute.</param>
		/// <param name="attributeName">Name of Attribute.</param>
		/// <returns>DynamicAttributeId object of given attribute.</returns>
		private static DynamicAttributeId GetAttributeId(DynamicObjectTypeId objectTypeId, string attributeName) {
			// Names are matched case-sensitively, so "name" or "ownerName" are rejected.
			if (attributeName == "Name") {
				return NameId;
			}

			if (attributeName == "OwnerName") {
				return OwnerNameId;
			}

			if (attributeName == "OwnerInstanceName") {
				return OwnerInstanceNameId;
			}

			throw new Exception("Attribute '" + attributeName + "' is not supported. Only view.Name and view.OwnerName are supported in this environment.");
		}

		/// <summary>
		/// Determines whether the specified view should be promoted.
		/// </summary>
		/// <param name="viewName">Name of the view.</param>
		/// <param name="owningComponentName">Name of the owning component.</param>
		/// <param name="owningInstanceName">Name of the owning instance.</param>
		/// <returns><c>true</c> if the specified view should be promoted; otherwise, <c>false</c>.</returns>
		/// <exception cref="System.Exception">Error determining if view should be promoted: + ex.Message</exception>
		public bool ShouldViewBePromoted(string viewName, string owningComponentName, string owningInstanceName) {
			try {
				if (this.regex != null) {
					// The regex mode looks only at the owning component name. The view and
					// instance names are ignored. A null name makes IsMatch throw, and that is
					// wrapped below.
					return this.regex.IsMatch(owningComponentName);
				} else if (this.interpreter != null) {
					// These fields are read back through GetAttributeValue while Interpret runs,
					// so they must be assigned before it. Each call overwrites the values from the
					// previous call.
					this.currentViewName = viewName;
					this.currentOwningComponentName = owningComponentName;
					this.currentOwningInstanceName = owningInstanceName;
					return (bool)this.interpreter.Interpret(this.statement);
				} else {
					// This is reached only for an empty setting.
					return false;
				}
			} catch (Exception ex) {
				// Evaluation errors, including unsupported attributes and a failed cast, are
				// wrapped with the original as InnerException.
				throw new Exception("Error determining if view should be promoted:  " + ex.Message, ex);
			}
		}

		/// <summary>
		/// Represents the attribute Id name
		/// </summary>
		static readonly DynamicAttributeId NameId = new DynamicAttributeId(new Guid("4BE76D9D-EB4E-443D-B747-F79903C5149B"), "Name");

		/// <summary>
		/// Represents the attribute OwnerName Id
		/// </summary>
		static readonly DynamicAttributeId OwnerNameId = new DynamicAttributeId(new Guid("4BE76D9D-EB4E-443D-B747-F79903C5149A"), "OwnerName");
		/// <summary>
		/// Represents the attribute OwnerInstanceName Id
		/// </summary>
		static readonly DynamicAttributeId OwnerInstanceNameId = new DynamicAttributeId(new Guid("4BE76D9D-EB4E-443D-B747-F79903C5149C"), "OwnerOccurrenceName");


		/// <summary>
		/// Per-call state for the interpreter's attribute callback. It is only meaningful during
		/// ShouldViewBePromoted.
		/// </summary>
		string currentViewName;
		string currentOwningComponentName;
		string currentOwningInstanceName;

		/// <summary>
		/// At most one of interpreter or regex is set. If neither is set, the setting was empty.
		/// </summary>
		readonly QueryJsInterpreter interpreter;
		readonly QueryJsAstNode statement;
		readonly Regex regex;

		/// <summary>
		/// The dummy object context
		/// </summary>
		static readonly object DummyObjectContext = new DummyView();

		private class DummyView : IDynamicObject {
			#region Identity

			public DynamicObjectId UniqueId {
				get { throw new NotImplementedException(); }
			}

			public IDynamicObjectType ObjectType {
				get { return StandardDynamicObjectTypes.ViewType; }
			}

			#endregion

			#region IDynamicObject Members

			public object GetAttributeValue(DynamicAttributeId attributeId) {
				throw new NotImplementedException();
			}

			public string GetAttributeValueAsText(DynamicAttributeId attributeId) {
				throw new NotImplementedException();
			}

			public bool HasAttribute(DynamicAttributeId attributeId) {
				throw new NotImplementedException();
			}

			public void SetAttributeValue(DynamicAttributeId attributeId, object value, int setterActionId) {
				throw new NotImplementedException();
			}

			public void RevertAttributeValue(DynamicAttributeId attributeId) {
				throw new NotImplementedException();
			}

			public DynamicValidationResult ValidateValue(DynamicAttributeId attributeId, object value) {
				throw new NotImplementedException();
			}

			public object GetOriginalAttributeValue(DynamicAttributeId attributeId) {
				throw new NotImplementedException();
			}

			public bool HasValueBeenSet(DynamicAttributeId attributeId) {
				throw new NotImplementedException();
			}

			public bool HasValueBeenSetByAction(DynamicAttributeId attributeId, HashSet<int> actionIds) {
				throw new NotImplementedException();
			}

			public string GetOriginalAttributeValueAsText(DynamicAttributeId attributeId) {
				throw new NotImplementedException();
			}

			public void PreserveAttributeValues(DynamicAttributeId[] idsToPreserve) {
				throw new NotImplementedException();
			}

			public void SetOriginalValue(DynamicAttributeId attributeId, object value) {
				throw new NotImplementedException();
			}

			public void DeleteAttribute(DynamicAttributeId attributeId) {
				throw new NotImplementedException();
			}

			public void DeleteAllAttributes() {
				throw new NotImplementedException();
			}

			public void UndeleteAttribute(DynamicAttributeId attributeId) {
				throw new NotImplementedException();
			}

			public bool UndeleteAllAttributes() {
				throw new NotImplementedException();
			}

			public bool IsAttributeDeleted(DynamicAttributeId attributeId) {
				throw new NotImplementedException();
			}

			/// <summary>
			/// Get the Dynamic Attribute Ids associated with attributes marked for deletion.
			/// </summary>
			public IEnumerable<DynamicAttributeId> DeletedAttributeIds {
				get { throw new NotImplementedException(); }
			}

			/// <summary>
			/// Get the attributes that are not marked for deletion.
			/// </summary>
			public IEnumerable<IDynamicAttributeType> AttributesNotDeleted {
				get { throw new NotImplementedException(); }
			}

			public HashSet<DynamicObjectId> GetObjectCollectionIds(DynamicObjectTypeId objectTypeId) {
				throw new NotImplementedException();
			}

			#endregion
		};
	}
}
