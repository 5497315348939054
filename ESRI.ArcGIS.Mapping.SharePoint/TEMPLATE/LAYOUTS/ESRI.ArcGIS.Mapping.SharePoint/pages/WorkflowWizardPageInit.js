// The association forms of the two workflows, in HostedPage.html (InitTarget names which): the
// form fills the association page's hidden fields and clicks its OK button.
(function () {
    var params = hosted.params, el = hosted.el, content = hosted.content;

    function row(labelText, input, container) {
        var p = el('p');
        p.appendChild(el('label', { 'for': input.id }, labelText));
        p.appendChild(input);
        (container || content).appendChild(p);
        return input;
    }

    function options(select, values) {
        values.forEach(function (value) { select.appendChild(el('option', { value: value }, value)); });
        return select;
    }

    // The place-name lookup: the layer (its description read for its fields), whether it is of the
    // site's own choosing, for each lookup field the list column that feeds it, and for a custom
    // layer the new column each out field is copied into. read() gives a LocationFieldConfiguration
    // with its PlaceNameLookupInfo.
    function placeNameLookupForm(container) {
        var source = null, layerFields = [];
        var url = row('Layer URL', el('input', { type: 'text', size: 70, id: 'layerUrl' }), container);
        var load = container.appendChild(el('button', { type: 'button', id: 'readLayer' }, 'Read layer'));
        var isCustom = row('A layer of the site\'s own choosing', el('input', { type: 'checkbox', id: 'IsCustom', checked: 'checked' }), container);
        var table = container.appendChild(el('table', { id: 'lookupFields' }));

        function showOutFields() {
            table.querySelectorAll('input[data-out-field]').forEach(function (input) { input.disabled = !isCustom.checked; });
        }
        isCustom.addEventListener('change', showOutFields);

        load.addEventListener('click', function () {
            hosted.showMessage('');
            table.textContent = '';
            source = null;
            layerFields = [];
            hosted.getJson(url.value).then(function (description) {
                source = url.value;
                layerFields = description.fields || [];
                var head = table.appendChild(el('tr'));
                ['Field', 'Looked up by the column', 'Copied into the new column'].forEach(function (text) { head.appendChild(el('th', null, text)); });
                layerFields.forEach(function (field) {
                    var tr = table.appendChild(el('tr'));
                    tr.appendChild(el('td', null, field.name + ' (' + field.type + ')'));
                    tr.appendChild(el('td')).appendChild(el('input', { type: 'text', id: 'lookup_' + field.name, list: 'columnNames', 'data-lookup-field': field.name }));
                    tr.appendChild(el('td')).appendChild(el('input', { type: 'text', id: 'out_' + field.name, 'data-out-field': field.name }));
                });
                showOutFields();
            }).catch(function (e) { hosted.showMessage('The layer could not be read: ' + e.message); });
        });

        // The layer field to the value of each filled input that names one under attribute.
        function filled(attribute) {
            var values = {};
            table.querySelectorAll('input[' + attribute + ']').forEach(function (input) {
                if (input.value && !input.disabled)
                    values[input.getAttribute(attribute)] = input.value;
            });
            return values;
        }

        function typeOf(name) {
            return layerFields.filter(function (field) { return field.name == name; })[0].type;
        }

        return {
            read: function () {
                var lookupColumns = filled('data-lookup-field'), outColumns = filled('data-out-field');
                return {
                    AddressFieldsMapping: lookupColumns,
                    CoordinateFieldsMapping: null,
                    ShapeFieldMapping: null,
                    LocatorInfo: null,
                    PlaceNameLookupInfo: {
                        Source: source,
                        IsCustom: isCustom.checked,
                        Fields: Object.keys(lookupColumns).map(function (name) { return { Name: name, Type: typeOf(name) }; }),
                        OutFields: Object.keys(outColumns).map(function (name) { return { Id: name, Alias: outColumns[name], Type: typeOf(name) }; })
                    },
                    GeometryServiceUrl: null,
                    CreateFieldsAutomatically: true
                };
            },
            isConfigured: function () {
                return source != null && Object.keys(filled('data-lookup-field')).length > 0;
            }
        };
    }

    // The data enrichment both forms offer: read() gives the GeoEnrichmentParameterDataContract JSON
    // for hdnDataEnrichmentParameter, or '' when it is not chosen.
    function enrichmentForm() {
        var enrich = row('Enrich the items with data', el('input', { type: 'checkbox', id: 'Enrich' }));
        var box = content.appendChild(el('div', { id: 'enrichment', hidden: 'hidden' }));
        enrich.addEventListener('change', function () { box.hidden = !enrich.checked; });
        var server = row('Enrichment server URL', el('input', { type: 'text', size: 70, id: 'GeoEnrichServerUrl' }), box);
        var country = row('Source country (none: the place\'s)', el('input', { type: 'text', id: 'SourceCountry' }), box);
        var packs = row('Data packs (comma separated)', el('input', { type: 'text', id: 'DataPacks' }), box);
        var radius = row('Radius', el('input', { type: 'number', step: 'any', id: 'Radii', value: '1' }), box);
        var unit = row('Unit', options(el('select', { id: 'Unit' }), ['esriMiles', 'esriKilometers', 'esriMeters', 'esriFeet', 'esriDriveTimeUnitsMinutes']), box);
        box.appendChild(el('p', null, 'Variables: the id the data pack gives it, the new column and its type'));
        var variables = box.appendChild(el('table', { id: 'Variables' }));
        var add = box.appendChild(el('button', { type: 'button', id: 'addVariable' }, 'Add variable'));
        add.addEventListener('click', function () {
            var tr = variables.appendChild(el('tr'));
            [el('input', { type: 'text', 'data-member': 'Id' }), el('input', { type: 'text', 'data-member': 'Alias' }),
             options(el('select', { 'data-member': 'Type' }), ['esriFieldTypeDouble', 'esriFieldTypeInteger', 'esriFieldTypeString'])].forEach(function (input) {
                tr.appendChild(el('td')).appendChild(input);
            });
        });

        function chosenVariables() {
            return Array.prototype.map.call(variables.rows, function (tr) {
                var variable = {};
                tr.querySelectorAll('[data-member]').forEach(function (input) { variable[input.getAttribute('data-member')] = input.value; });
                return variable;
            }).filter(function (variable) { return variable.Id && variable.Alias; });
        }

        return {
            read: function () {
                return !enrich.checked ? '' : JSON.stringify({
                    GeoEnrichServerUrl: server.value,
                    SourceCountry: country.value || null,
                    DataPacks: packs.value.split(',').map(function (pack) { return pack.trim(); }).filter(function (pack) { return pack; }),
                    Variables: chosenVariables(),
                    Radii: Number(radius.value),
                    Unit: unit.value
                });
            },
            isConfigured: function () {
                return !enrich.checked || (server.value && chosenVariables().length > 0);
            }
        };
    }

    function finish(values) {
        for (var name in values)
            hosted.parentField(name).value = values[name];
        hosted.parentField('OK').click();
    }

    // EsriMapsLocate (GeocodeWorkflowAssociationFormJ): the locator and the list columns feeding its
    // address fields, or a place-name lookup layer and the list columns feeding its fields, as the
    // LocationFieldConfiguration in hdnLocationFieldConfiguration; and the data enrichment.
    function locate() {
        var fields = hosted.readJson('hdnSharePointListFields') || [];
        var byLocator = row('Find places with a locator', el('input', { type: 'radio', name: 'source', id: 'byLocator', checked: 'checked' }));
        var byLayer = row('Look places up in a layer by name', el('input', { type: 'radio', name: 'source', id: 'byLayer' }));
        var locatorBox = content.appendChild(el('div', { id: 'locator' }));
        var layerBox = content.appendChild(el('div', { id: 'layer', hidden: 'hidden' }));
        [byLocator, byLayer].forEach(function (radio) {
            radio.addEventListener('change', function () { locatorBox.hidden = !byLocator.checked; layerBox.hidden = byLocator.checked; });
        });
        var form = hosted.locationConfigurationForm(locatorBox, fields.map(function (f) { return [f[0], f[1]]; }), { portalUrl: params.ArcGISConnection });
        var lookup = placeNameLookupForm(layerBox);
        var enrichment = enrichmentForm();
        var ok = content.appendChild(el('button', { type: 'button', id: 'ok' }, 'OK'));
        ok.addEventListener('click', function () {
            var chosen = byLocator.checked ? form : lookup;
            if (!chosen.isConfigured())
                return hosted.showMessage(byLocator.checked ? 'Read the locator and choose a column for at least one address field.' : 'Read the layer and choose a column for at least one of its fields.');
            if (!enrichment.isConfigured())
                return hosted.showMessage('Give the enrichment server and at least one variable.');
            finish({ hdnLocationFieldConfiguration: JSON.stringify(chosen.read()), hdnDataEnrichmentParameter: enrichment.read() });
        });
    }

    // AddExternalData (BCSWorkflowAssociationForm): the SQL table, its columns and the list to
    // connect it to, as the BCSWorkflowAssociationData in hdnAssociationData, and for a table
    // without locations the locator that finds them, in hdnLocationFieldConfiguration, and the data
    // enrichment. The tables and columns come from the association page's methods GetTables and
    // GetTablesFields.
    function addExternalData() {
        var pagePath = parent.location.pathname;
        var existingTypes = (hosted.readJson('hdnBdcECTMetaData') || []).map(function (t) { return t.EntityName; });
        var listTitles = hosted.readJson('hdnSharePointListMetaData') || [];
        var tableFields = [];

        var connection = row('Connection string', el('input', { type: 'text', size: 70, id: 'DBConnString' }));
        var readTables = content.appendChild(el('button', { type: 'button', id: 'readTables' }, 'Read tables'));
        var tables = content.appendChild(el('datalist', { id: 'tableNames' }));
        var table = row('Table', el('input', { type: 'text', id: 'DBTableName', list: 'tableNames' }));
        var readColumns = content.appendChild(el('button', { type: 'button', id: 'readColumns' }, 'Read columns'));
        var columns = content.appendChild(el('datalist', { id: 'tableColumns' }));
        var idField = row('Id column', el('input', { type: 'text', id: 'IDField', list: 'tableColumns' }));
        var hasData = row('The table holds locations', el('input', { type: 'checkbox', id: 'HasData' }));
        var geometryField = row('Location column', el('input', { type: 'text', id: 'GeometryField', list: 'tableColumns' }));
        var isShapeXY = row('Keep locations as X and Y', el('input', { type: 'checkbox', id: 'IsShapeXY', checked: 'checked' }));
        content.appendChild(el('p', null, 'Columns left out:'));
        var excluded = content.appendChild(el('div', { id: 'ExcludedFields' }));
        show(existingTypes, content.appendChild(el('datalist', { id: 'contentTypes' })));
        var ectName = row('External content type', el('input', { type: 'text', id: 'ECTName', list: 'contentTypes' }));
        var listName = row('List', el('input', { type: 'text', id: 'ConnectListName' }));
        content.appendChild(el('p', null, 'For a table without locations, the locator that finds them:'));
        var locatorForm = el('div');
        content.appendChild(locatorForm);

        function show(items, datalist) {
            datalist.textContent = '';
            items.forEach(function (name) { datalist.appendChild(el('option', { value: name })); });
        }

        // A page method answers a list, or the error's message as a string.
        function call(method, args, then) {
            hosted.showMessage('');
            hosted.callPageMethod(pagePath, method, args).then(function (answer) {
                if (typeof answer == 'string')
                    hosted.showMessage(answer);
                else
                    then(answer);
            }).catch(function (e) { hosted.showMessage(e.message); });
        }

        readTables.addEventListener('click', function () {
            call('GetTables', { connectionString: connection.value }, function (names) { show(names, tables); });
        });

        var form = hosted.locationConfigurationForm(locatorForm, [], { portalUrl: params.ArcGISConnection });
        readColumns.addEventListener('click', function () {
            call('GetTablesFields', { AssociationData: { DBConnString: connection.value, DBTableName: table.value } }, function (fields) {
                tableFields = fields;
                show(fields.map(function (f) { return f.BdcDbFieldName; }), columns);
                show(fields.map(function (f) { return f.BdcDbFieldName; }), document.getElementById('columnNames'));
                excluded.textContent = '';
                fields.forEach(function (f) {
                    var label = el('label');
                    label.appendChild(el('input', { type: 'checkbox', value: f.BdcDbFieldName }));
                    label.appendChild(document.createTextNode(f.BdcDbFieldName));
                    excluded.appendChild(label);
                });
            });
        });

        var enrichment = enrichmentForm();
        var ok = content.appendChild(el('button', { type: 'button', id: 'ok' }, 'OK'));
        ok.addEventListener('click', function () {
            if (listTitles.indexOf(listName.value) >= 0)
                return hosted.showMessage('A list of this name exists.');
            if (!connection.value || !table.value || !idField.value || !ectName.value || !listName.value || (hasData.checked && !geometryField.value))
                return hosted.showMessage('Give the connection, the table, its id column, the external content type and the list' + (hasData.checked ? ', and the location column.' : '.'));
            if (!hasData.checked && !form.isConfigured())
                return hosted.showMessage('Read the locator and choose a column for at least one address field.');
            if (!enrichment.isConfigured())
                return hosted.showMessage('Give the enrichment server and at least one variable.');
            var geometry = tableFields.filter(function (f) { return f.BdcDbFieldName == geometryField.value; })[0];
            var data = {
                ECTName: ectName.value,
                UseExistECT: existingTypes.indexOf(ectName.value) >= 0,
                DBConnString: connection.value,
                DBTableName: table.value,
                IDField: idField.value,
                GeometryField: geometryField.value,
                NativeSpatialType: geometry ? geometry.BdcDbFieldType : null,
                ExcludedFields: Array.prototype.map.call(excluded.querySelectorAll('input:checked'), function (input) { return input.value; }),
                ConnectListName: listName.value,
                HasData: hasData.checked,
                IsShapeXY: isShapeXY.checked
            };
            var configuration = '';
            if (!hasData.checked) {
                var conf = form.read();
                // The connected list keeps the found point in ShapeX and ShapeY, or in Shape.
                if (isShapeXY.checked)
                    conf.CoordinateFieldsMapping = { XCoordinateFieldName: 'ShapeX', YCoordinateFieldName: 'ShapeY' };
                else
                    conf.ShapeFieldMapping = { ShapeFieldName: 'Shape', GeometryType: 1 };
                configuration = JSON.stringify(conf);
            }
            finish({ hdnAssociationData: JSON.stringify(data), hdnLocationFieldConfiguration: configuration, hdnDataEnrichmentParameter: enrichment.read() });
        });
    }

    if (params.InitTarget == 'EsriMapsLocate')
        locate();
    else if (params.InitTarget == 'AddExternalData')
        addExternalData();
    else
        hosted.showMessage('Unknown InitTarget.');
})();
