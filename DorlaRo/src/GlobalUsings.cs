// The kernel's data pool enum, which StartUp names as DataPool beside Zalrafen.Kernel.IO, is the
// remoting interface's Zalrafen.Remoting2.DataPool (see Zalrafen.Kernel's GlobalUsings.cs).
global using DataPool = Zalrafen.Remoting2.DataPool;
// StartUp names the kernel's ZipCompression namespace beside Zalrafen.Kernel.IO.
global using ZipCompression = Zalrafen.Kernel.IO.ZipCompression;
