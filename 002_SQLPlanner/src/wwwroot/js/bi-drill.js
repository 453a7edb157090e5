// BI Studio: drill-downs (sub-reports). A clicked point or row of a widget opens a detail query
// in a popup or below the report, or opens another report (DrillThrough), fed by the clicked row:
// ParamMapJson {"Param": "Column"} names which column feeds which @Param (without a map, every
// column is offered under its own name). Designer: bi.sub.list/save/delete; viewer: bi.sub.run / share.sub.
window.BI = window.BI || {};
(function (BI, $) {
    'use strict';
    BI.drill = {
        // The active drill-downs of a widget a click on point (column) may open.
        forPoint: function (subs, widgetId, point) {
            return (subs || []).filter(function (s) {
                return s.ParentWidgetId === widgetId && (!s.TriggerColumn || !point.column || s.TriggerColumn === point.column);
            });
        },
        values: function (sub, point) {
            var map = BI.json(sub.ParamMapJson, null);
            if (!map) return point.values;
            var v = {};
            Object.keys(map).forEach(function (p) { v[p] = point.values[map[p]] == null ? point.label : point.values[map[p]]; });
            return v;
        },
        // run(sub, values) returns a jqXHR of the detail result; viewerUrl is the Viewer's address; $below the ExpandBelow area.
        open: function (sub, point, run, viewerUrl, $below) {
            var values = BI.drill.values(sub, point);
            if (sub.RenderMode === 'DrillThrough') {
                var q = { id: sub.ChildDashboardId };
                Object.keys(values).forEach(function (k) { q['p_' + k] = values[k]; });
                location.href = viewerUrl + '?' + $.param(q);
                return;
            }
            run(sub, values).done(function (res) {
                var title = (sub.Title || 'Details') + ': ' + point.label, $box;
                if (sub.RenderMode === 'ExpandBelow' && $below) {
                    $below.find('.bis-expand').remove();
                    var $c = $('<div class="bis-expand card mt-3"><div class="card-header d-flex"><b class="flex-grow-1"></b>' +
                        '<button type="button" class="btn-close"></button></div><div class="card-body"></div></div>').appendTo($below);
                    $c.find('b').text(title);
                    $c.find('.btn-close').on('click', function () { $c.remove(); });
                    $box = $c.find('.card-body');
                    $c[0].scrollIntoView();
                } else {
                    $box = BI.dialog(title, '').find('.modal-body');
                }
                BI.render($box, { WidgetType: 'table' }, res);
            }).fail(function (x) { alert((x.responseJSON && x.responseJSON.error) || 'The drill-down failed.'); });
        },

        // Designer: the drill-downs of one saved widget, edited inside $el.
        // ctx: { dashboardId, widgetId, connections [{ConnectionId, Name}], reports [{DashboardId, Title}], columns }
        editor: function ($el, ctx) {
            function load() {
                BI.api('bi.sub.list', { dashboardId: ctx.dashboardId, widgetId: ctx.widgetId }).done(function (list) {
                    var h = '<table class="table table-sm"><tbody>' + (list || []).map(function (s) {
                        return '<tr><td>' + BI.esc(s.Title || '(untitled)') + '</td><td>' + BI.esc(s.RenderMode) + (s.IsActive ? '' : ' (off)') +
                            '</td><td class="text-end"><button type="button" class="btn btn-sm btn-outline-primary py-0 sub-edit" data-id="' + s.SubReportId + '">Edit</button> ' +
                            '<button type="button" class="btn btn-sm btn-outline-danger py-0 sub-del" data-id="' + s.SubReportId + '">Delete</button></td></tr>';
                    }).join('') + '</tbody></table><button type="button" class="btn btn-sm btn-outline-secondary sub-new">+ Drill-down</button><div class="sub-form"></div>';
                    $el.html(h);
                    $el.find('.sub-new').on('click', function () { form({ IsActive: true, RenderMode: 'Popup' }); });
                    $el.find('.sub-edit').on('click', function () { var id = $(this).data('id'); form(list.filter(function (s) { return s.SubReportId === id; })[0]); });
                    $el.find('.sub-del').on('click', function () {
                        BI.api('bi.sub.delete', { dashboardId: ctx.dashboardId, subReportId: $(this).data('id') }).done(load);
                    });
                });
            }
            function form(s) {
                var conns = [['', '(choose)']].concat(ctx.connections.map(function (c) { return [c.ConnectionId, c.Name]; }));
                var reps = [['', '(choose)']].concat(ctx.reports.map(function (r) { return [r.DashboardId, r.Title]; }));
                var $f = $el.find('.sub-form').html(
                    '<div class="row g-2 mt-1">' +
                    '<div class="col-md-4"><label class="form-label small">Title</label><input class="form-control form-control-sm" name="title"></div>' +
                    '<div class="col-md-4"><label class="form-label small">Opens as</label><select class="form-select form-select-sm" name="renderMode">' +
                    BI.options([['Popup', 'Popup'], ['ExpandBelow', 'Below the report'], ['DrillThrough', 'Another report']], s.RenderMode) + '</select></div>' +
                    '<div class="col-md-4"><label class="form-label small">Only on column (tables)</label><select class="form-select form-select-sm" name="triggerColumn">' +
                    BI.options([''].concat(ctx.columns || []), s.TriggerColumn || '') + '</select></div>' +
                    '<div class="col-md-6"><label class="form-label small">Detail connection</label><select class="form-select form-select-sm" name="childConnectionId">' + BI.options(conns, s.ChildConnectionId || '') + '</select></div>' +
                    '<div class="col-md-6"><label class="form-label small">Target report (Another report)</label><select class="form-select form-select-sm" name="childDashboardId">' + BI.options(reps, s.ChildDashboardId || '') + '</select></div>' +
                    '<div class="col-12"><label class="form-label small">Detail query (use @Name for the clicked values)</label><textarea class="form-control form-control-sm font-monospace" rows="3" name="childQueryText"></textarea></div>' +
                    '<div class="col-md-9"><label class="form-label small">Parameter map, e.g. {"Region": "name"} (empty: every column by its name)</label><input class="form-control form-control-sm font-monospace" name="paramMapJson"></div>' +
                    '<div class="col-md-3 pt-4"><label class="small"><input type="checkbox" name="isActive"> Active</label></div>' +
                    '<div class="col-12"><button type="button" class="btn btn-sm btn-primary sub-save">Save drill-down</button></div></div>');
                $f.find('[name=title]').val(s.Title || '');
                $f.find('[name=childQueryText]').val(s.ChildQueryText || '');
                $f.find('[name=paramMapJson]').val(s.ParamMapJson || '');
                $f.find('[name=isActive]').prop('checked', !!s.IsActive);
                $f.find('.sub-save').on('click', function () {
                    var body = { dashboardId: ctx.dashboardId, subReportId: s.SubReportId || 0, parentWidgetId: ctx.widgetId, sortOrder: s.SortOrder || 0 };
                    $f.find('[name]').each(function () { body[this.name] = this.type === 'checkbox' ? this.checked : $(this).val(); });
                    BI.api('bi.sub.save', body).done(function (r) { if (r.error) alert(r.error); else load(); });
                });
            }
            if (!ctx.widgetId) { $el.html('<p class="text-muted small">Save the report first; then drill-downs can be added to this widget.</p>'); return; }
            load();
        }
    };
})(window.BI, jQuery);
