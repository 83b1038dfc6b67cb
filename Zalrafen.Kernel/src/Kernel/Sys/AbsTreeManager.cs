using System.Collections.Generic;
using System;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Sys {
    //
    //  AbsTreeManager - this class shouldn't be created or used directly.
    //                   It manages the AbsTrees for a specific Module.
    //
    [System.ComponentModel.Localizable(false)]
    public class AbsTreeManager: IDisposable {
        public event System.EventHandler AbsTreesInvalideted;
        public event System.EventHandler AbsTreesRevalidated;
        VModule module;
        bool moduleChangePending = false;
        int absTreeGeneration = 0;

        List<AbsTree> treesFree; // trees not currently connected or reserved - should never become smaller than ConnectionCount    
        Queue<AbsTree> treesReserved; // trees reserved for connection
        List<AbsTree> treesConnected; // trees currently connected

        //
        //  AbsTreeManager(module reference)
        //
        internal AbsTreeManager(VModule module) {
            if (module == null) {
                throw new ArgumentNullException("module", "Can't create AbsTreeManager without VModule!");
            }
            this.module = module;
            treesFree = new List<AbsTree>();
            treesReserved = new Queue<AbsTree>();
            treesConnected = new List<AbsTree>();
            absTreeGeneration = 0;

            // Perf logging uses the configured frame count when its parameters are valid,
            // otherwise 60 frames.
            if ((VRenderer.SpecialFlags & VSpecialFlags.AllowPerfLog) != 0) {
                if (VRenderer.PerfLogParams.Valid) {
                    module.PerfLogInitialize(VRenderer.PerfLogParams.FramesToLog);
                } else {
                    module.PerfLogInitialize(60);
                }
            }
        }

        //
        //  Notifies AbsTreeManager upon the change in corresponding module.
        //
        public void NotifyModuleChanged() {
            // The flag stays set while listeners exist; the rebuild then waits until
            // ReturnAbsTreesAll brings every tree back to the free list.
            moduleChangePending = true;
            if (AbsTreesInvalideted != null) {
                AbsTreesInvalideted(this, System.EventArgs.Empty);
            } else {
                // With no listeners, only the free trees are rebuilt at once; reserved and
                // connected trees keep their old layout.
                UpdateTrees();
                moduleChangePending = false;
            }
        }

        //
        //        Frees all AbsTrees
        //  
        public void FreeAllAbsTrees() {
            // Only the lists are cleared; the trees themselves are not disconnected here.
            treesFree.Clear();
            treesReserved.Clear();
            treesConnected.Clear();
        }

        internal int GetNumberOfAbsNodes() {
            // Node count is read from the first connected tree and is 0 when none is connected.
            if (treesConnected.Count > 0 && treesConnected[0] != null) {
                return treesConnected[0].GetNumberOfValidationItems();
            }
            return 0;
        }

        //
        //        Returns the total number of AbsNodes in AbsTree ( assuming all have the same abs layout, because
        //         all are created by re-creating AbsTree in UpdateTrees() ).
        //        Arguments:
        //            numberNewTrees - how many new trees to create
        //        Note: AbsBBValidationType is the system setting
        //  
        public int PrepareAbsTrees(int numberNewTrees, AbsBBValidationType bbValidationType) {
            return PrepareAbsTrees(numberNewTrees, bbValidationType, false);
        }      
      
        //
        //        Returns the total number of AbsNodes in AbsTree (assuming all have same abs layout).
        //        Arguments:
        //            numberNewTrees - how many new trees
        //            recycleFreeTrees - if set to true create only (numberNewTrees - treesFree.Count) new trees
        //       
        public int PrepareAbsTrees(int numberNewTrees, AbsBBValidationType bbValidationType, bool recycleFreeTrees) {
            lock (this) {
                // Zero or negative requests create nothing and report 0 nodes, which also keeps
                // treesFree[0] below from being read on an empty list.
                if (numberNewTrees < 1) {
                    return 0;
                }
                int treesToCreate = numberNewTrees;
                if (recycleFreeTrees) {
                    // With recycling, only the shortfall is created: 5 requested and 2 free gives
                    // 3 new trees; 5 requested and 7 free gives none.
                    treesToCreate = System.Math.Max(0, numberNewTrees - treesFree.Count);
                }
                for (int i = 0; i < treesToCreate; ++i) {
                    AbsTree absTree = CreateNewAbsTree(bbValidationType);
                    treesFree.Add(absTree);
                }
                
                // The count of free trees is always at least numberNewTrees here, so treesFree[0]
                // exists; the result assumes every tree has the same node count, e.g. 40 items per
                // tree and 3 trees gives 120.
                int numAbsNodes = treesFree[0].GetNumberOfValidationItems() * numberNewTrees;
                return numAbsNodes;
            }
        }

        // Pre-Validation Abs Tree Methods

        //
        //        Validates all current free AbsTrees
        //
        public void PreValidateFreeTrees(VRenderer renderer, ProgressItem progress) {
            PreValidateFreeTrees(renderer, progress, treesFree.Count); // Validate them all
        }
            
        public void PreValidateFreeTrees(VRenderer renderer, ProgressItem progress, int prevalidationNumber) {
            if (renderer == null) {
                throw new ArgumentNullException("renderer", "Renderer instance is needed for Pre-Validation!");
            }
            if (prevalidationNumber < 0) {
                throw new ArgumentException("Number of AbsTrees for Pre-Validation is negative!", "prevalidationNumber");
            }

            // Walks from the end because ReserveAbsTree and GetTreeForTransfere take trees from
            // the end, so those trees are validated first.
            for (int i = treesFree.Count - 1; i >= 0 && prevalidationNumber > 0; --i) { // We are considering treesReserved as the priority (wont be touched) and all free trees will be validated anyway  - so start with last free
                AbsTree absTree = treesFree[i];
                prevalidationNumber--;
                
                // insert an AbsNodeConnectTerminator to create the worldtransforms
                AbsNodeConnectTerminator attb = new AbsNodeConnectTerminator();
                // The terminator must stay connected during ValidateAbs so world transforms exist,
                // and be disconnected afterwards so the tree goes back unattached.
                attb.Connect(absTree, AbsNodeConnectBase.ConnectModes.CompositedScene);

                // validate the tree
                absTree.ValidateAbs(renderer, renderer.Device, progress);

                // disconnect before returning the tree
                attb.Disconnect();
            }
        }

        //
        //        Reserves AbsTree for future usage by server
        //
        public void ReserveAbsTree(AbsBBValidationType bbValidationType) {
            lock (this) {
                // An empty free list is refilled with one tree so the removal below always has an
                // element.
                if (treesFree.Count == 0) {
                    PrepareAbsTrees(1, bbValidationType);
                }

                AbsTree absTree = treesFree[treesFree.Count-1];
                treesFree.RemoveAt(treesFree.Count-1);
                treesReserved.Enqueue(absTree);
            }
        }

        //
        //        Returns the reserved AbsTree to chain connection methods
        //
        public AbsTree GetTreeForConnection() {
            AbsTree absTree = null;
            if (treesReserved.Count > 0) {
                // Reserved trees are handed out in the order they were reserved; an empty queue
                // yields null rather than creating a tree.
                absTree = treesReserved.Dequeue();               
                treesConnected.Add(absTree);
            }
            return absTree;
        }

        //
        //        Returns the reserved AbsTree from chain connection methods
        //
        public void ReturnAbsTreeFromConnection(AbsTree absTree) {
            // Only a tree that was handed out goes back to the reserved queue; an unknown or
            // duplicate return is ignored.
            if (treesConnected.Remove(absTree)) {
                treesReserved.Enqueue(absTree);
            }
        }

        //
        //        Returns all reserved and currently connected (ConnectWithModule) AbsTrees to pool (from where they can be grabbed by GetTreeForConnection() ).
        //
        public void ReturnAbsTreesAll() {
            foreach (AbsTree tree in treesReserved) {
                // Trees are detached from their parent before they rejoin the free list, so a
                // later reservation starts unattached.
                tree.DisconnectFromParentRevNode();
                treesFree.Add(tree);
            }
            treesReserved.Clear();

            foreach (AbsTree tree in treesConnected) {
                tree.DisconnectFromParentRevNode();
                treesFree.Add(tree);
            }
            treesConnected.Clear();

            // Rebuilding only after all trees are free lets UpdateTrees recreate every tree,
            // including those that were in use when the module changed.
            if (moduleChangePending) {
                UpdateTrees();
                moduleChangePending = false;
                if (AbsTreesRevalidated != null) {
                    AbsTreesRevalidated(this, System.EventArgs.Empty);
                }
            }
        }

        //
        //        Unless free AbsTree is used - grab it.
        //        Other Note: Function is used only by VModule.AbsTransferToPoolSubtree()
        //
        //        Note: AbsBBValidationType is the system setting
        //
        internal AbsTree GetTreeForTransfere(AbsBBValidationType bbValidationType) {
            // Same refill rule as ReserveAbsTree, but the tree is removed from the pool entirely
            // and not tracked as reserved or connected.
            if (treesFree.Count == 0) {
                PrepareAbsTrees(1, bbValidationType);
            }

            AbsTree freeAbsTree = treesFree[treesFree.Count - 1];
            treesFree.RemoveAt(treesFree.Count - 1);
            return freeAbsTree;
        }

        AbsTree CreateNewAbsTree(AbsBBValidationType bbValidationType) {
            return new AbsTree(module, absTreeGeneration, bbValidationType);
        }

        //
        //        Recreates all trees - they are actually all free!
        //
        void UpdateTrees() {
            foreach (AbsTree absTree in treesFree) {
                absTree.RecreateAbsTree(module, absTree.BBValidationType);
            }
            // New trees created after a rebuild carry the increased generation.
            absTreeGeneration++;
        }

        public void Dispose() {
            FreeAllAbsTrees();
        }
    }


  }
