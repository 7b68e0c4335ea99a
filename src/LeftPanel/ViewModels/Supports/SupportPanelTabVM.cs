/*
 * Holds one tab's support parameter entries plus a touch-point mode flag, and turns them into a
 * native support-parameter struct. apply first copies the entries into the struct, then sets the
 * head fields. In ball mode the tips are fully embedded. In normal mode the head radius and
 * embedding may be solved from the pillar radius and the configured head radius.
 */
using Caliburn.Micro;
using System.Collections.Generic;
using System.Linq;

namespace DallaNo.LeftPanel.ViewModels.Supports
{
    public class SupportPanelTabVM : PropertyChangedBase
    {
        public void actReset()
        {
            foreach (var e in parameters)
                e.reset();
            touchPointBalls = false;
            NotifyOfPropertyChange(() => touchPointBalls);
            NotifyOfPropertyChange(() => touchPointLabel);
        }

        public IList<EntryBase> parameters { get; private set; }

        public bool touchPointBalls { get; internal set; }
        public string touchPointLabel { get { return touchPointBalls ? "Spheres at Touch Points" : "Normal Touch Points"; } }

        public SupportPanelTabVM(IEnumerable<EntryBase> parameters)
        {
            // parameters is a read-only copy, so later changes to the passed sequence do not reach
            // the tab; recreate replaces the list wholesale and announces it.
            this.parameters = parameters.ToList().AsReadOnly();
        }

        public void recreate(IEnumerable<EntryBase> entries)
        {
            parameters = entries.ToList().AsReadOnly();
            NotifyOfPropertyChange(() => parameters);
        }

        internal EntryBase findId(eEntry id)
        {
            // First throws InvalidOperationException when no entry has the id.
            return parameters.First(e => e.id == id);
        }

        private static double pythagoranLeg(double hypotenuse, double leg) { return System.Math.Sqrt(hypotenuse * hypotenuse - leg * leg); }
        /// <summary>
        /// A circle cut from a unit sphere at distance 1 - rEmbed from its center has radius sqrt(1
        /// - (1 - rEmbed)^2). Dividing mmTouch by that gives the sphere radius whose cut circle has
        /// radius mmTouch. For rEmbed 0.5 and mmTouch 0.5 this is 0.5 / 0.866 ≈ 0.577; for rEmbed 1
        /// it equals mmTouch.
        /// </summary>
        private static float mmTipRadius(float rEmbed, float mmTouch)
        {
            var dNear = pythagoranLeg(1, 1 - rEmbed);
            return (float)(mmTouch / dNear);
        }
        internal void apply(ref Interop.sSupportParams sp, bool adjustTouchSize)
        {
            // The entries fill sp first; the branches below then overwrite the head fields.
            SupportInterop.autoApply(parameters, ref sp);
            var cfg = XmlConfig.instance.supports.builder;
            if(touchPointBalls)
            {
                sp.headBallTip = cfg.stemBallTipFactor;
                sp.rEmbedHeads = 1;
            }
            else
            {
                sp.headBallTip = 1;
                sp.rEmbedHeads = cfg.rEmbedNormal;
                if (adjustTouchSize)
                {
                    // Perfect case, while keeping pilars in embed entirely?
                    float mmPilar = sp.mmHeadRadius;
                    float mmTouchPerfect = mmTipRadius(cfg.rEmbedNormal, mmPilar);
                    // The radius that keeps the configured embedding is used when it stays within
                    // the configured head radius.
                    if (mmTouchPerfect <= cfg.mmHeadRadius)
                    {
                        sp.mmHeadRadius = mmTouchPerfect;
                        sp.rEmbedHeads = cfg.rEmbedNormal;
                    }
                    else
                    {
                        // Encased entirely?
                        float mmTouchMax = mmTipRadius(1, mmPilar);
                        // At embedding 1 the tip radius equals the pillar radius; that radius is
                        // used when it reaches the configured head radius.
                        if(mmTouchMax >= cfg.mmHeadRadius)
                        {
                            sp.mmHeadRadius = mmTouchMax;
                            sp.rEmbedHeads = 1;
                        }
                        else
                        {
                            // Otherwise the configured radius is kept and the embedding is solved
                            // from it. With radius 1 and pillar 0.6, dHor is 0.8 and rEmbedHeads
                            // is 0.2. The square root is real here because the pillar is below the
                            // configured radius.
                            sp.mmHeadRadius = cfg.mmHeadRadius;
                            var dHor = pythagoranLeg(cfg.mmHeadRadius, mmPilar);
                            sp.rEmbedHeads = (float)(1 - dHor / cfg.mmHeadRadius);
                        }
                    }
                }
            }
        }

        public void actTouchPoints()
        {
            // Only the label notification is raised; the change to touchPointBalls itself is not
            // announced.
            touchPointBalls = !touchPointBalls;
            NotifyOfPropertyChange(() => touchPointLabel);
        }
    }
}
