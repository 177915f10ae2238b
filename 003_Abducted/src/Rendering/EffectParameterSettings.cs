using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Abducted
{
    /// <summary>
    /// The parameters of an effect by number: a map of parameter names to numbers picks them out of the effect,
    /// then values are set by number. Numbers whose parameter the effect lacks are skipped.
    /// </summary>
    class EffectParameterSettings
    {
        Effect effect;
        EffectParameter[] parameters;
        Dictionary<string, int> names;

        public EffectParameterSettings(Effect effect, int count)
        {
            this.effect = effect;
            parameters = new EffectParameter[count];
        }

        public void SetEffectParameters(Dictionary<string, int> names)
        {
            this.names = names;
        }

        /// <summary>
        /// Looks the named parameters up in the effect.
        /// </summary>
        public void UpdateParameters()
        {
            foreach (KeyValuePair<string, int> name in names)
                parameters[name.Value] = effect.Parameters[name.Key];
        }

        public void UpdateParameters(Dictionary<string, int> names)
        {
            SetEffectParameters(names);
            UpdateParameters();
        }

        public void SetValue(int index, float value)
        {
            if (parameters[index] != null)
                parameters[index].SetValue(value);
        }

        public void SetValue(int index, Vector2 value)
        {
            if (parameters[index] != null)
                parameters[index].SetValue(value);
        }

        public void SetValue(int index, Vector3 value)
        {
            if (parameters[index] != null)
                parameters[index].SetValue(value);
        }

        public void SetValue(int index, Vector4 value)
        {
            if (parameters[index] != null)
                parameters[index].SetValue(value);
        }

        public void SetValue(int index, Matrix value)
        {
            if (parameters[index] != null)
                parameters[index].SetValue(value);
        }

        public void SetValue(int index, Matrix[] value)
        {
            if (parameters[index] != null)
                parameters[index].SetValue(value);
        }

        public void SetValue(int index, Texture value)
        {
            if (parameters[index] != null)
                parameters[index].SetValue(value);
        }
    }
}
