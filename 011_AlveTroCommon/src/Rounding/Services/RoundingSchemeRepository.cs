/*
 * Reads rounding schemes with their rule collections through a context factory, and exposes an
 * active scheme plus a read-only scheme list. GetAllAsync opens a new context for each call and
 * disposes it before the caller uses the result, so later changes to the returned schemes are not
 * saved through that context. The active scheme starts as an empty RoundingScheme rather than
 * null. Replacing it through the property raises ActiveSchemeChanged.
 */
using System;
using AlveTro.Data;
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using AlveTro.Common.Services;

namespace AlveTro.Common.Rounding.Services
{
    public class RoundingSchemeRepository
    {
        private readonly AlveTroDbContextFactory mfactory;
        private RoundingScheme _activeScheme;
        private readonly List<RoundingScheme> _schemes;
        public RoundingSchemeRepository(AlveTroDbContextFactory alveTroDbContextFactory)
        {
            mfactory = alveTroDbContextFactory;
            // Readers of ActiveScheme get an empty scheme instead of null until one is assigned.
            _activeScheme = new RoundingScheme();
            _schemes = new List<RoundingScheme>();
        }

        /// <summary>
        /// Gets the read-only list of all available rounding schemes.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<RoundingScheme> Schemes => _schemes.AsReadOnly();

        public async Task<List<RoundingScheme>> GetAllAsync()
        {
            using var context = mfactory.Create();
            // Each Include/ThenInclude pair eager-loads one rule collection, so right rules arrive
            // with their allowed values and left rules with their allowed endings. Collections not
            // named here stay unloaded.
            var roundingSchemes = await context.RoundingSchemes
                                                .Include(s => s.RightRules)
                                                .ThenInclude(r => r.AllowedValues)
                                                .Include(s => s.LeftRules)
                                                .ThenInclude(r => r.AllowedEndings)
                                                .Include(s => s.RollbackRules)
                                                .Include(s => s.RangeRules)
                                                .Include(s => s.IncrementRules)
                                                .Include(s => s.IgnoreWholeDollarRules)
                                                .ToListAsync();

            return roundingSchemes;
        }

        /// <summary>
        /// Gets or sets the active rounding scheme. Raises ActiveSchemeChanged when set.
        /// </summary>
        public RoundingScheme ActiveScheme
        {
            get => _activeScheme;
            private set
            {
                _activeScheme = value;
                // The event fires after the field is updated, so handlers reading ActiveScheme see
                // the new scheme. It fires even when the same instance is assigned again.
                ActiveSchemeChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Raised whenever the active rounding scheme changes.
        /// </summary>
        public event EventHandler? ActiveSchemeChanged;
    }
}
