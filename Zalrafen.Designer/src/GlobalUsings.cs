// The Designer's files name the data pool enum DataPool, as the kernel's do (009's IO/GlobalUsings.cs):
// it is the remoting interface's Zalrafen.Remoting2.DataPool, one type for the kernel and the Designer.
global using DataPool = Zalrafen.Remoting2.DataPool;
