/*
 * Routes serialization of entity collections to ProcessODataFeedSerializer and of single entities
 * to ProcessODataEntityTypeSerializer, leaving every other type to the default provider. A new
 * serializer is created on each call, so the feed serializer's count field is never shared between
 * calls.
 */
using ElleLix.Historian.ODataV2.Serializer;
using Microsoft.AspNet.OData.Formatter.Serialization;
using Microsoft.OData.Edm;
using System;

namespace ElleLix.Historian.ODataV2.Serializer
{
    public class ProcessODataSerializerProvider : DefaultODataSerializerProvider
    {
        public ProcessODataSerializerProvider(IServiceProvider rootContainer) : base(rootContainer)
        {
        }

        public override ODataEdmTypeSerializer GetEdmTypeSerializer(IEdmTypeReference edmType)
        {
            if ((edmType.TypeKind() == EdmTypeKind.Collection) && (edmType.AsCollection().ElementType().IsEntity()))
            {
                return new ProcessODataFeedSerializer(this);
            }
            else if (edmType.TypeKind() == EdmTypeKind.Entity)
            {
                return new ProcessODataEntityTypeSerializer(this);
            }
            return base.GetEdmTypeSerializer(edmType);
        }
    }
}
