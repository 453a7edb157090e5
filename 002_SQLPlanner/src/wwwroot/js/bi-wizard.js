// BI Studio: Smart Create. Given a connection and a query, it runs a sample (bi.widget.execute),
// reads which columns are text and which are numbers, and saves a ready report of a KPI, a chart
// and a table (bi.dashboard.save), then opens it in the designer.
window.BI = window.BI || {};
(function (BI, $) {
    'use strict';
    function numeric(res, i) {
        var seen = (res.Rows || []).map(function (r) { return r[i]; }).filter(function (v) { return v !== null && v !== ''; });
        return seen.length > 0 && seen.every(function (v) { return typeof v !== 'boolean' && !isNaN(Number(v)); });
    }

    // The widgets Smart Create proposes for a sample result.
    function propose(res, connectionId, sql) {
        var cols = res.Columns || [], nums = cols.filter(function (c, i) { return numeric(res, i); });
        var label = cols.filter(function (c) { return nums.indexOf(c) < 0; })[0] || cols[0];
        var value = nums.filter(function (c) { return c !== label; })[0];
        var groups = new Set((res.Rows || []).map(function (r) { return String(r[cols.indexOf(label)]); })).size;
        var list = [];
        function add(type, title, cfg, x, y, w, h) {
            list.push({ widgetId: 0, widgetType: type, title: title, queryText: sql, connectionId: connectionId, datasetId: 0,
                layoutJson: JSON.stringify({ x: x, y: y, w: w, h: h }), chartConfigJson: JSON.stringify(cfg), sortOrder: list.length });
        }
        if (value) {
            add('kpi', 'Total ' + value, { valueCols: [value], kpiMode: 'total', kpiBetter: 'higher' }, 0, 0, 3, 2);
            add('bar', value + ' by ' + label, { labelCol: label, valueCols: [value], agg: 'sum' }, 3, 0, 9, 4);
            add(groups <= 8 ? 'pie' : 'line', 'Share of ' + value, { labelCol: label, valueCols: [value], agg: 'sum' }, 0, 2, 3, 4);
        }
        add('table', 'Details', {}, 0, 6, 12, 4);
        return list;
    }

    BI.wizard = {
        propose: propose,
        // ctx: { connections [{ConnectionId, Name}], folderId, builderUrl }
        open: function (ctx) {
            var $m = BI.dialog('Smart Create', '<p class="text-muted small">Pick a connection and write the query the report is about; ' +
                'Smart Create samples it and builds a KPI, a chart and a table from its columns.</p>' +
                '<div class="row g-2"><div class="col-md-6"><label class="form-label small">Report title</label><input class="form-control form-control-sm w-title" value="Smart report"></div>' +
                '<div class="col-md-6"><label class="form-label small">Connection</label><select class="form-select form-select-sm w-conn">' +
                BI.options(ctx.connections.map(function (c) { return [c.ConnectionId, c.Name]; })) + '</select></div>' +
                '<div class="col-12"><label class="form-label small">Query</label><textarea class="form-control form-control-sm font-monospace w-sql" rows="4" placeholder="SELECT region, amount FROM sales"></textarea></div></div>' +
                '<div class="w-out mt-2 small"></div>', [
                { text: 'Sample', cls: 'btn-outline-primary', click: function () { sample(); } },
                { text: 'Create report', click: function () { sample(create); } }]);
            var res = null;
            function sample(then) {
                BI.api('bi.widget.execute', { connectionId: +$m.find('.w-conn').val(), sql: $m.find('.w-sql').val(), limit: 500 }).done(function (r) {
                    res = r;
                    if (r.ErrorMessage) { $m.find('.w-out').html('<span class="text-danger">' + BI.esc(r.ErrorMessage) + '</span>'); return; }
                    var w = propose(r, 0, '');
                    $m.find('.w-out').html((r.Rows || []).length + ' sample row(s); columns: ' + BI.esc((r.Columns || []).join(', ')) +
                        '.<br>Widgets: ' + w.map(function (x) { return BI.esc(x.widgetType + ' "' + x.title + '"'); }).join(', '));
                    if (then) then();
                });
            }
            function create() {
                var conn = +$m.find('.w-conn').val();
                BI.api('bi.dashboard.save', { dashboardId: 0, title: $m.find('.w-title').val(), connectionId: conn, folderId: ctx.folderId || 0,
                    reportSettingsJson: JSON.stringify({ look: 'modern', palette: 'default' }), widgets: propose(res, conn, $m.find('.w-sql').val()) })
                    .done(function (r) { if (r.error) alert(r.error); else location.href = ctx.builderUrl + '?id=' + r.dashboardId; });
            }
        }
    };
})(window.BI, jQuery);
