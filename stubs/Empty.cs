/*
 * Stand-ins for TextMeshPro (TMPro) and Unity.Collections: src/Events.cs imports both namespaces
 * and uses nothing in them, so each holds only a marker that lets the import compile.
 */
namespace TMPro { public sealed class TMP_Namespace { } }
namespace Unity.Collections { public sealed class Collections_Namespace { } }
