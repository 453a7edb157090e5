// BI Studio: a widget's filters, sort and top-N. The designer edits them here as
// dataOps {filters:[{column,op,value}], sort:[{column,dir}], topN}; they are sent with each
// preview run and kept in chartConfigJson.dataOps, which the server applies on every run,
// export and subscription.
window.BI = window.BI || {};
(function (BI, $) {
    'use strict';
    var OPS = [['eq', '='], ['neq', '<>'], ['gt', '>'], ['gte', '>='], ['lt', '<'], ['lte', '<='], ['contains', 'contains'], ['startswith', 'starts with']];

    BI.dataops = {
        // Edits ops inside $el; columns feed the column suggestions. Returns { get() } giving the dataOps (or null when empty).
        editor: function ($el, ops, columns) {
            ops = $.extend({ filters: [], sort: [], topN: 0 }, ops || {});
            var listId = 'bis-cols-' + Math.random().toString(36).slice(2);
            $el.html('<datalist id="' + listId + '">' + BI.options(columns || []) + '</datalist>' +
                '<div class="small fw-bold">Filters</div><div class="op-filters"></div>' +
                '<button type="button" class="btn btn-sm btn-link p-0 op-add-f">+ filter</button>' +
                '<div class="small fw-bold mt-2">Sort</div><div class="op-sort"></div>' +
                '<button type="button" class="btn btn-sm btn-link p-0 op-add-s">+ sort</button>' +
                '<div class="mt-2 small"><label>Top N rows <input type="number" min="0" class="form-control form-control-sm d-inline-block op-top" style="width:90px"></label></div>');
            function col(v) { return '<input class="form-control form-control-sm op-col" list="' + listId + '" placeholder="column" value="' + BI.esc(v || '') + '">'; }
            function addFilter(f) {
                $('<div class="input-group input-group-sm mb-1 op-f">' + col(f.column) + '<select class="form-select op-op">' + BI.options(OPS, f.op || 'eq') +
                    '</select><input class="form-control op-val" placeholder="value"><button type="button" class="btn btn-outline-danger op-x">&times;</button></div>')
                    .appendTo($el.find('.op-filters')).find('.op-val').val(f.value == null ? '' : f.value);
            }
            function addSort(s) {
                $('<div class="input-group input-group-sm mb-1 op-s">' + col(s.column) + '<select class="form-select op-dir">' + BI.options([['asc', 'ascending'], ['desc', 'descending']], s.dir || 'asc') +
                    '</select><button type="button" class="btn btn-outline-danger op-x">&times;</button></div>').appendTo($el.find('.op-sort'));
            }
            ops.filters.forEach(addFilter);
            ops.sort.forEach(addSort);
            $el.find('.op-top').val(ops.topN || '');
            $el.find('.op-add-f').on('click', function () { addFilter({}); });
            $el.find('.op-add-s').on('click', function () { addSort({}); });
            $el.on('click', '.op-x', function () { $(this).closest('.input-group').remove(); });
            return {
                get: function () {
                    var r = {
                        filters: $el.find('.op-f').map(function () {
                            return { column: $(this).find('.op-col').val(), op: $(this).find('.op-op').val(), value: $(this).find('.op-val').val() };
                        }).get().filter(function (f) { return f.column; }),
                        sort: $el.find('.op-s').map(function () { return { column: $(this).find('.op-col').val(), dir: $(this).find('.op-dir').val() }; })
                            .get().filter(function (s) { return s.column; }),
                        topN: parseInt($el.find('.op-top').val(), 10) || 0
                    };
                    return r.filters.length || r.sort.length || r.topN ? r : null;
                }
            };
        }
    };
})(window.BI, jQuery);
