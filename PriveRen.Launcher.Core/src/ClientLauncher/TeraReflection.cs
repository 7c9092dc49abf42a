/*
 * Builds the Protobuf reflection descriptor for a ServerList message type and its nested
 * ServerInfo type, so the Protobuf runtime can map those CLR types and their properties to
 * descriptor fields. A static constructor decodes an embedded Base64 descriptor and registers both
 * types with their parsers and property names. The Descriptor property then hands that single
 * result to callers.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace PriveRen.Launcher.Core.ClientLauncher {
  /// <summary>Holder for reflection information generated from tera.proto</summary>
  internal static class TeraReflection {

    #region Descriptor
    /// <summary>File descriptor for tera.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    /// <summary>
    /// Set only by the static constructor, which C# runs before any access to Descriptor, so
    /// readers never see it unset.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    static TeraReflection() {
      // The pieces are concatenated first because Base64 decoding needs the whole text; invalid
      // text would throw FormatException and the class could not be initialized.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "Cgp0ZXJhLnByb3RvIq8CCgpTZXJ2ZXJMaXN0EicKB3NlcnZlcnMYASADKAsy",
            "Fi5TZXJ2ZXJMaXN0LlNlcnZlckluZm8SFgoObGFzdF9zZXJ2ZXJfaWQYAiAC",
            "KAcSFgoOc29ydF9jcml0ZXJpb24YAyACKAcaxwEKClNlcnZlckluZm8SCgoC",
            "aWQYASACKAcSDAoEbmFtZRgCIAIoDBIQCghjYXRlZ29yeRgDIAIoDBINCgV0",
            "aXRsZRgEIAIoDBINCgVxdWV1ZRgFIAIoDBISCgpwb3B1bGF0aW9uGAYgAigM",
            "Eg8KB2FkZHJlc3MYByACKAcSDAoEcG9ydBgIIAIoBxIRCglhdmFpbGFibGUY",
            "CSACKAcSGwoTdW5hdmFpbGFibGVfbWVzc2FnZRgKIAIoDBIMCgRob3N0GAsg",
            "ASgMQiqqAidUZXJhUmVib3JuLkxhdW5jaGVyLkNvcmUuQ2xpZW50TGF1bmNo",
            "ZXI="));
      // The empty array means this descriptor depends on no other files. Property names follow the
      // descriptor's field order: three for ServerList and eleven for ServerInfo, whose entry sits
      // inside ServerList's to mirror the nested message.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::PriveRen.Launcher.Core.ClientLauncher.ServerList), global::PriveRen.Launcher.Core.ClientLauncher.ServerList.Parser, new[]{ "Servers", "LastServerId", "SortCriterion" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::PriveRen.Launcher.Core.ClientLauncher.ServerList.Types.ServerInfo), global::PriveRen.Launcher.Core.ClientLauncher.ServerList.Types.ServerInfo.Parser, new[]{ "Id", "Name", "Category", "Title", "Queue", "Population", "Address", "Port", "Available", "UnavailableMessage", "Host" }, null, null, null, null)})
          }));
    }
    #endregion
  }
}

#endregion Designer generated code
