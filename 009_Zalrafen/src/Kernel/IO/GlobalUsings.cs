// The kernel's files name the data pool enum both DataPool and DataPoolEx; they are one type.
global using DataPoolEx = Zalrafen.Kernel.IO.DataPool;
