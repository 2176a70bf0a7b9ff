/*
 * Static helpers that let managed code work with unmanaged memory and data. Most methods take a
 * typed handle pointer, reinterpret it as another pointer type, and pass it to one routine, either
 * to release it or to read or write the first eight bytes it points to. Other helpers turn
 * pointers into managed strings, read imported attribute values, check vectors, and give dimension
 * types a name. The buffer allocators both route through AllocateRaw, which picks an allocation
 * routine by size. The class keeps no fields, so methods depend on nothing but their arguments and
 * the memory those point at.
 */
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility.Math;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

internal partial class GraphicalInteropUtil
{
    /// <summary>
    /// Unmanaged marks the body as supplied outside managed code, and PreserveSig keeps the
    /// signature exactly as declared. SuppressUnmanagedCodeSecurity skips the runtime's security
    /// stack walk on each call.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void delete(void* param0, ulong param1);

    internal static unsafe void ReleaseUserProperties(
    Selmevex.Core.Component.Cad.Implementation.Formats.UserPropertiesHandle* handle)
    {
        // Reinterprets the handle as the matching SPAIop iterator pointer and passes it to adt.
        // Every Release method for a Formats handle below works the same way, each with its own
        // iterator type and routine.
        adt((SPAIopMiscUserPropertiesIter*)handle);
    }

    internal static unsafe void ReleaseNoteParameters(
    Selmevex.Core.Component.Cad.Implementation.Formats.NoteParametersHandle* handle)
    {
        adn((SPAIopMiscNoteParametersIter*)handle);
    }

    internal static object GetImportedAttribute(
    string key, ICadEntity entity)
    {
        // Builds the attribute id from ImportedAttributeIdBase, the caller's key and true.
        // GetImportedBool builds its id in the same way.
        DynamicAttributeId attributeId = new DynamicAttributeId(DynamicAttributeId.ImportedAttributeIdBase, key, true);

        // The value is returned unchanged, so callers get null whenever the entity reports null
        // for this id.
        object value = entity.GetImportedAttributeValue(attributeId);
        return value;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetImportedBool(
    string name, ICadEntity entity)
    {
        bool result;
        object value;

        DynamicAttributeId val = new DynamicAttributeId(DynamicAttributeId.ImportedAttributeIdBase, name, true);

        value = entity.GetImportedAttributeValue(val);
        // A null value means false, so callers cannot tell an absent attribute from one stored as
        // false.
        if (value == null)
        {
            result = false;
        }
        else
        {
            // Unboxing cast: a value that is not a boxed bool throws InvalidCastException and does
            // not come back as false.
            result = (bool)value;
        }

        return result;
    }

    internal static unsafe void ReleaseBimProperty(
    Selmevex.Core.Component.Cad.Implementation.Formats.BimPropertyHandle* handle)
    {
        adw((SPAIopMiscBimPropertyIter*)handle);
    }

    internal static unsafe void ReleaseProperty(
    Selmevex.Core.Component.Cad.Implementation.Formats.PropertyHandle* handle)
    {
        adq((SPAIopMiscPropertyIter*)handle);
    }

    internal static unsafe void delete(void* memory, void* place, PlacementTags.__clr_placement_new_t tag)
    {
    }

    internal static unsafe string ToManagedString(sbyte* @string)
    {
        return rl(@string);
    }

    internal static unsafe string ToManagedString(CATUnicodeString* unicodeString)
    {
        // Passes the pointer to agt first, then hands agt's result to qs to get the managed
        // string.
        return qs(agt(unicodeString));
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsUsableVector(Vector3d vec)
    {
        // The cast to object makes this a reference comparison that skips any == operator Vector3d
        // may define.
        if ((object)vec == null)
        {
            return false;
        }

        // A NaN in any component rejects the vector. Example: (NaN, 0, 1) fails this test and
        // returns false without its length being computed.
        if (!double.IsNaN(vec.X) && !double.IsNaN(vec.Y) && !double.IsNaN(vec.Z))
        {
            // Vectors that are almost zero are rejected as well. Example: (0, 0, 1e-7) has length
            // 1e-7, which is below 1e-6, so the result is false. (0, 0, 1) passes and returns
            // true.
            if (vec.Length() < 1E-06)
            {
                return false;
            }

            return true;
        }

        return false;
    }

    internal static unsafe void ReleaseStdNodeHandle(
    Standard.StdNodeHandle* node)
    {
        // Hands the same address to DestroyStdNode as a tree base, which then passes it to qy
        // under two pointer types.
        DestroyStdNode((Standard.StdTreeBase*)node);
    }

    internal static unsafe void DestroyStdNode(
    Standard.StdTreeBase* tree)
    {
        // qy gets the same address twice, once as a list handle and once as a list node handle.
        qy((Standard.StdListHandle*)tree, (Standard.StdListNodeHandle*)tree);
    }

    internal static unsafe void AssignLongFromStd(
    Standard.StdTreeBase* tree)
    {
        *(long*)tree = rd((Standard.StdListNodeHandle*)tree);
    }

    internal static unsafe void CopyIteratorPointer(
    Standard.StdNodePtr** _Obj, Standard.StdNodePtr** source)
    {
        *_Obj = *source;
    }

    internal static unsafe ulong MaxSizeOfStdE(
    Standard.SizedNativeBlock* block)
    {
        return 9223372036854775807L;
    }

    internal static unsafe sbyte* AllocateBuffer(Standard.StdAllocatorHandle* _Al, ulong* _Capacity)
    {
        (*_Capacity)++;
        // Capacity goes up by one before the allocation and back down after it, so one extra byte
        // is requested while the caller sees the original value. Example: capacity 15 allocates 16
        // bytes and stays 15.
        void* buffer = AllocateRaw(*_Capacity);
        (*_Capacity)--;
        return (sbyte*)buffer;
    }

    internal static unsafe void CopyBufferPointer(
    sbyte** _Obj, sbyte** source)
    {
        *_Obj = *source;
    }

    internal static unsafe void DestroyBxty(
    Standard.StdBxtyHolder._Bxty* holder)
    {
    }

    internal static unsafe void DestroyStdBl(
    Standard.StdSmallHolder* holder)
    {
    }

    internal static unsafe ulong MaxSizeOfStdAo(
    Standard.NativeListNode* node)
    {
        return 9223372036854775806L;
    }

    internal static unsafe void* AllocateRaw(
    ulong _Bytes)
    {
        // A request for zero bytes returns null without calling either routine.
        if (_Bytes == 0)
        {
            return null;
        }

        // Requests of 4096 bytes or more go to rx. Smaller ones go to @new. Example: 5000 bytes go
        // to rx, and 10 bytes go to @new.
        if (_Bytes >= 4096)
        {
            return rx(_Bytes);
        }

        return @new(_Bytes);
    }

    internal static unsafe ushort* AllocateWideBuffer(Standard.StdWideAllocator* _Al, ulong* _Capacity)
    {
        (*_Capacity)++;
        ulong count = *_Capacity;
        // The count is compared with the limit before the doubling below, and sf is called when it
        // is larger.
        if (count > 9223372036854775807ul)
        {
            sf();
        }

        // Each element takes two bytes. Example: a capacity of 15 becomes 16 elements, which means
        // 32 bytes. The capacity is then set back to 15.
        void* buffer = AllocateRaw(count * 2);
        (*_Capacity)--;
        return (ushort*)buffer;
    }

    internal static unsafe void CopyWidePointer(ushort** _Obj, ushort** source)
    {
        *_Obj = *source;
    }

    internal static unsafe void DestroyBxtyWide(Standard.StdBxtyWideHolder._Bxty* holder)
    {
    }

    internal static unsafe void DestroyStdBi(Standard.StdBiHolder* holder)
    {
    }

    internal static unsafe void ReleaseDatumTarget(
    Selmevex.Core.Component.Cad.Implementation.Formats.DatumTargetHandle* handle)
    {
        arh((SPAIopPMIDatumTargetIter*)handle);
    }

    internal static unsafe void ReleaseNoteText(
    Selmevex.Core.Component.Cad.Implementation.Formats.NoteTextHandle* handle)
    {
        ara((SPAIopPMINoteTextIter*)handle);
    }

    internal static unsafe void ReleaseModifiedDatum(
    Selmevex.Core.Component.Cad.Implementation.Formats.ModifiedDatumHandle* handle)
    {
        aqs((SPAIopPMIModifiedDatumIter*)handle);
    }

    internal static unsafe void ReleaseZoneModifier(
    Selmevex.Core.Component.Cad.Implementation.Formats.ZoneModifierHandle* handle)
    {
        aqn((SPAIopPMIZoneModifierIter*)handle);
    }

    internal static unsafe void ReleaseDatumRef(
    Selmevex.Core.Component.Cad.Implementation.Formats.DatumRefHandle* handle)
    {
        aqf((SPAIopPMIDatumRefIter*)handle);
    }

    internal static unsafe void ReleaseGdtRow(
    Selmevex.Core.Component.Cad.Implementation.Formats.GdtRowHandle* handle)
    {
        apq((SPAIopPMIGDTRowIter*)handle);
    }

    internal static unsafe void ReleaseEntity(
    Selmevex.Core.Component.Cad.Implementation.Formats.EntityHandle* handle)
    {
        aot((SPAIopEntityIter*)handle);
    }

    internal static unsafe void ReleaseVisuPoints(
    Selmevex.Core.Component.Cad.Implementation.Formats.VisuPointsHandle* handle)
    {
        aok((SPAIopVisuPointsIter*)handle);
    }

    internal static unsafe void ReleaseVisuEdge(
    Selmevex.Core.Component.Cad.Implementation.Formats.VisuEdgeHandle* handle)
    {
        aog((SPAIopVisuEdgeIter*)handle);
    }

    internal static unsafe void ReleaseVisuFace(
    Selmevex.Core.Component.Cad.Implementation.Formats.VisuFaceHandle* handle)
    {
        anw((SPAIopVisuFaceIter*)handle);
    }

    internal static unsafe void ReleaseVisuPolygon(
    Selmevex.Core.Component.Cad.Implementation.Formats.VisuPolygonHandle* handle)
    {
        anq((SPAIopVisuPolygonIter*)handle);
    }

    internal static unsafe void ReleaseVisuText(
    Selmevex.Core.Component.Cad.Implementation.Formats.VisuTextHandle* handle)
    {
        anh((SPAIopVisuTextIter*)handle);
    }

    internal static unsafe void ReleaseAnnotationSet(
    Selmevex.Core.Component.Cad.Implementation.Formats.AnnotationSetHandle* handle)
    {
        amc((SPAIopPMIAnnotationSetIter*)handle);
    }

    internal static unsafe void ReleaseAnnotationView(
    Selmevex.Core.Component.Cad.Implementation.Formats.AnnotationViewHandle* handle)
    {
        alz((SPAIopPMIAnnotationViewIter*)handle);
    }

    internal static unsafe void ReleaseAnnotation(
    Selmevex.Core.Component.Cad.Implementation.Formats.AnnotationHandle* handle)
    {
        alw((SPAIopPMIAnnotationIter*)handle);
    }

    internal static unsafe void ReleaseCapture(
    Selmevex.Core.Component.Cad.Implementation.Formats.CaptureHandle* handle)
    {
        alt((SPAIopPMICaptureIter*)handle);
    }

    internal static unsafe void ReleaseVisuChild(
    Selmevex.Core.Component.Cad.Implementation.Formats.VisuChildHandle* handle)
    {
        aga((SPAIopVisuChildIter*)handle);
    }

    internal static unsafe void ReleaseVisuId(
    Selmevex.Core.Component.Cad.Implementation.Formats.VisuIdHandle* handle)
    {
        akm((SPAIopVisuIDIter*)handle);
    }

    internal static unsafe void ReleaseVisuView(
    Selmevex.Core.Component.Cad.Implementation.Formats.VisuViewHandle* handle)
    {
        ajk((SPAIopVisuViewIter*)handle);
    }

    internal static unsafe void ReleaseStdCpHandle(
    Standard.StdCpHandle* handle)
    {
        // Recasts the handle and forwards it to ReleaseStdCpNode, which hands the same address to
        // wn as both an iterator and a node.
        ReleaseStdCpNode((Standard.StdCpHandle2*)handle);
    }

    internal static unsafe void ReleaseVisuCapture(
    Selmevex.Core.Component.Cad.Implementation.Formats.VisuCaptureHandle* handle)
    {
        ajh((SPAIopVisuCaptureIter*)handle);
    }

    internal static unsafe void ReleaseStdAkHandle(
    Standard.StdAkHandle* handle)
    {
        // Goes through ReleaseStdCsHandle, so the address reaches wl as both an iterator and a
        // node.
        ReleaseStdCsHandle((Standard.StdCsHandle*)handle);
    }

    internal static unsafe void ReleaseVisuPsReference(
    Selmevex.Core.Component.Cad.Implementation.Formats.VisuPsReferenceHandle* handle)
    {
        aiq((SPAIopVisuPSReferenceIter*)handle);
    }

    internal static unsafe void ReleaseStdCsHandle(
    Standard.StdCsHandle* handle)
    {
        wl((Standard.StdCsIterator*)handle, (Standard.StdCsNode*)handle);
    }

    internal static unsafe void ReleaseStdCpNode(
    Standard.StdCpHandle2* handle)
    {
        wn((Standard.StdCpIterator*)handle, (Standard.StdCpNode*)handle);
    }

    internal static unsafe SPAIopPMIAnnotation* GetPmiAnnotation(
    Selmevex.Core.Component.Cad.Implementation.Formats.AnnotationPointerHandle* handle)
    {
        // The handle's first slot holds a pointer to an annotation iterator. That pointer is read
        // out and passed to ahv, and ahv's result is returned.
        return ahv(*(SPAIopPMIAnnotationIter**)handle);
    }

    internal static unsafe Standard.StdPairHandle* InitStdPair(Standard.StdPairHandle* pair, Standard.StdNodePtr* _Pnode, Standard.StdListHandle* _Plist)
    {
        *(Standard.StdNodePtr**)pair = _Pnode;

        return pair;
    }

    internal static unsafe Standard.StdTreeBase* AssignStdTree(Standard.StdTreeBase* tree, Standard.StdTreeBase* _Right)
    {
        // When both pointers are the same, the method returns at once, so xv and xk run only on
        // two separate trees.
        if (tree == _Right)
        {
            return tree;
        }

        // xv runs on the target before xk gets both target and source, and the calls keep that
        // order.
        xv(tree);
        xk(tree, _Right);
        return tree;
    }

    internal static unsafe void SetStdCs(Standard.StdCsHandle* handle)
    {
        *(long*)handle = yf((Standard.StdCsNode*)handle);
    }

    internal static unsafe void SetStdCp(
    Standard.StdCpHandle2* handle)
    {
        *(long*)handle = yg((Standard.StdCpNode*)handle);
    }

    internal static unsafe void AssignDpNode(
    Standard.StdDpNode** _Obj, Standard.StdDpNode** source)
    {
        *_Obj = *source;
    }

    internal static unsafe void AssignEcIterator(
    Standard.StdEcNode** _Obj, Standard.StdEcNode** source)
    {
        *_Obj = *source;
    }

    internal static unsafe void AssignAvNode(
    Standard.StdNodePtr** _Obj, Standard.StdNodePtr** source)
    {
        *_Obj = *source;
    }

    internal static unsafe ulong MaxSizeCs(
    Standard.StdCsHandle* handle)
    {
        return 230584300921369395L;
    }

    internal static unsafe ulong MaxSizeCp(
    Standard.StdCpHandle2* handle)
    {
        return 209622091746699450L;
    }

    internal static unsafe ulong MaxSizeAq(
    Standard.StdTreeBase* tree)
    {
        return 256204778801521550L;
    }

    internal static unsafe void AssignEcIteratorAlt(
    Standard.StdEcNode** _Obj, Standard.StdEcNode** source)
    {
        *_Obj = *source;
    }

    internal static unsafe void AssignDpIterator(
    Standard.StdDpNode** _Obj, Standard.StdDpNode** source)
    {
        *_Obj = *source;
    }

    internal static unsafe Standard.StdNodePtr* GetAvFromAq(Standard.StdTreeBase* tree, Standard.StdAwHandle* key)
    {
        // Reads the first eight bytes of the tree as a long and passes that value with the key to
        // zn. zn's result is returned as the node pointer.
        long head = *(long*)tree;
        return zn((Standard.StdListNodeHandle*)tree, head, key);
    }

    internal static unsafe void delete(void* memory, void* place, PlacementTagsCore.__clr_placement_new_t tag)
    {
    }

    internal static unsafe void DestroyFa(Standard.StdFaHandle* handle)
    {
        zz(handle);
    }

    internal static unsafe void DestroyAi(Standard.StdAiHandle* handle)
    {
        aaa(handle);
    }

    internal static unsafe ulong MaxSizeFa(Standard.StdFaHandle* handle)
    {
        return 4611686018427387903L;
    }

    internal static unsafe ulong MaxSizeAi(Standard.StdAiHandle* handle)
    {
        return 4611686018427387903L;
    }

    internal static string DimensionMainTypeName(SPAIopPMIDimensionMainType iDimMainType)
    {
        // Switches on the underlying integer of the enum, so values 1 to 4 are mapped by number.
        switch ((int)iDimMainType)
        {
            case 1:
                return "Basic";
            case 2:
                return "Reference";
            case 3:
                return "Tolerance";
            case 4:
                return "CoordDim";
        }

        // Any other value, 0 or out of range, gives "Unknown" and never throws.
        return "Unknown";
    }
}
