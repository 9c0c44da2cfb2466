namespace Microsoft.Maui; internal static class Placeholder {}
