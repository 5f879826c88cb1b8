// Stand-in for AsmResolver.DotNet (not served by NuGet): only AssemblyDefinition.FromFile, which the driver calls.
// It reads the file's assembly definition with the framework's metadata reader; a file that is not a .NET
// assembly throws, as a reader would.
using System;
using System.IO;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;

namespace AsmResolver.DotNet
{
    public sealed class AssemblyDefinition
    {
        public string Name { get; }
        public Version Version { get; }
        public string FilePath { get; }

        private AssemblyDefinition(string name, Version version, string path)
        {
            Name = name;
            Version = version;
            FilePath = path;
        }

        public static AssemblyDefinition FromFile(string path)
        {
            using var stream = File.OpenRead(path);
            using var pe = new PEReader(stream);
            if (!pe.HasMetadata)
                throw new BadImageFormatException("the file holds no .NET metadata", path);
            var reader = pe.GetMetadataReader();
            if (!reader.IsAssembly)
                throw new BadImageFormatException("the file holds no assembly definition", path);
            var def = reader.GetAssemblyDefinition();
            return new AssemblyDefinition(reader.GetString(def.Name), def.Version, path);
        }
    }
}
