using System.Collections;
using System.Windows.Forms;

using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Tools;



#pragma warning disable 612
#pragma warning disable 618

namespace Zalrafen.Kernel.Sys
{
    public enum SlideManagerVisibleMode
    {
        All = 0,
        CurrentOnly = 1,
        CurrentAndNeighbors = 2,
    }

    public interface ISlideManager
    {
        void Reset();

        void NextSlide();
        void PrevSlide();
        /// <summary>
        /// Takes a flag for a slide container and returns the slide through the ISlideManagerSlide
        /// contract.
        /// </summary>
        ISlideManagerSlide AddSlide(bool withSlideContainer);
        void RemoveSlide();
        void RemoveSlide(int index);

        void Next();
        void Prev();
        void Present();
        void Begin();
        void End();
    }

    public interface ISlideManagerSlide
    {
        SlideManager SlideManager { get; }

        Animation.Animation Animation { get; }
        State State { get; set; }
        float EaseIn { get; }
        float EaseOut { get; }

        VComponentList Components { get; }

        void LookupState(int index, State[] states);
        void LookupPivot(int index, ArrayList pivots);

        string Name { get; }
        bool Active { get; }
    }
}
