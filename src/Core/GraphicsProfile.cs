namespace Quanonex.Launcher.Core;

// Normal — красивый набор ViewpointProfiles (по умолчанию), Light — лёгкий.
public enum GraphicsProfile { Normal, Light }
