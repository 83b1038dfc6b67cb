// The kernel's files name the data pool enum DataPool and DataPoolEx; both are the remoting
// interface's Zalrafen.Remoting2.DataPool (one type, so values pass between them unchanged).
global using DataPool = Zalrafen.Remoting2.DataPool;
global using DataPoolEx = Zalrafen.Remoting2.DataPool;
