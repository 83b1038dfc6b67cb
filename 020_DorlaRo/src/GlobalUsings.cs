// The kernel's data pool enum, which StartUp names as DataPool beside Zalrafen.Kernel.IO, is the
// remoting interface's Zalrafen.Remoting2.DataPool (see Zalrafen.Kernel's GlobalUsings.cs).
global using DataPool = Zalrafen.Remoting2.DataPool;
