/*
 * Limits deserialization to one fixed list of types: BindToType resolves the saved names and
 * throws SerializationException with the type name for anything not listed, even for a name that
 * resolves to no type.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using Torlalor.UpdateManager.UpdateModel;

namespace Torlalor.UpdateManager.PushLib
{
    // Lets the job cache read back only the types that a saved job holds.
    internal sealed class PushUpdateJobBinder : SerializationBinder
    {
        /// <summary>
        /// Each type found in a saved job, lists and enums included, must be listed here, or
        /// reading the job back throws.
        /// </summary>
        private static readonly Type[] _savedTypes = new Type[]
        {
            typeof(PushUpdateJob), typeof(Update), typeof(ExecutableUpdate), typeof(FileInformation), typeof(PushInformation),
            typeof(List<Update>), typeof(List<FileInformation>), typeof(List<String>),
            typeof(Guid), typeof(DownloadResult), typeof(ProductTypes), typeof(UpdateType), typeof(UpdateLocation), typeof(UpdateResult)
        };

        public override Type BindToType(String assemblyName, String typeName)
        {
            Type type = Type.GetType(String.Concat(typeName, ", ", assemblyName));
            if (Array.IndexOf(_savedTypes, type) < 0)
            {
                throw new SerializationException(typeName);
            }
            return type;
        }
    }
}
