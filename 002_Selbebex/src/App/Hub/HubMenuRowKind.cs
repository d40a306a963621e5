/*
 * Defines an assembly-internal enum with three row kinds: Option, Divider and Manage.
 */
namespace Selbebex.App.Hub;

internal enum HubMenuRowKind { Option, Divider, Manage }
