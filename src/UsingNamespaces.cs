// Namespaces that the parts name only in using directives; no type of theirs is used.
namespace Header { }
namespace ScannerPublished { }
namespace IBsMediaPlayer { }
namespace IBsDeflection { }
namespace MaintLib { }
namespace melvania.lib.Comm { }
namespace melvania.lib.LogCtrl { }
namespace melvania.lib.GenEx { }
namespace melvania.sc.FbBase { }
namespace melvania.sc.FBScan { }
namespace melvania.sc.PropUtils { }
namespace norlania.lib.gen { }
namespace norlania.lib.math.hw.Camera { }
namespace norlania.scan { }
namespace norlania.scan.runtime { }
