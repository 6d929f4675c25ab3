using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace Server.Entities
{
    public class MigrationEntityMaterializerSource : EntityMaterializerSource
    {
        private static readonly MethodInfo NormalizeMethod = typeof(DateTimeMapper).GetTypeInfo().GetMethod("Normalize");
        private static readonly MethodInfo NormalizeMethod2 = typeof(DateTimeMapper).GetTypeInfo().GetMethod("Normalize2");

        public override Expression CreateReadValueExpression(
            Expression valueBuffer,
            Type type,
            int index,
            IPropertyBase property)
        {
            if (type == typeof(DateTime))
            {
                return Expression.Call(
                    NormalizeMethod,
                    base.CreateReadValueExpression(valueBuffer, type, index, property));
            }

            else if (type == typeof(DateTime?))
            {
                return Expression.Call(
                    NormalizeMethod2,
                    base.CreateReadValueExpression(valueBuffer, type, index, property));
            }

            return base.CreateReadValueExpression(valueBuffer, type, index, property);
        }
    }
}
